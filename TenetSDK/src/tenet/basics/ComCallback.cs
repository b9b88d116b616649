/*
 * Hook for incoming TCP and UDP payloads with the sender IP; a TCP handler may return reply bytes.
 */
namespace TenetSDK.tenet.basics
{
    using System;

    internal interface ComCallback
    {
        byte[] receiveTCPData(String ip, byte[] data);

        void receiveUDPData(String ip, byte[] data);
    }
}
