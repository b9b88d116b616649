/*
 * Declares a parameterless, void callback type for jobs in this namespace.
 */
namespace PGS325Agent.SVC_CODE
{
    delegate void A_JOB_FUNC();
}
