/*
 * Users, their logins and the licence: a password is kept as a salted SHA-256 hash; a login issues
 * a random credential that stays valid for LoginTimeout.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PGS325CL.Provider
{
  public class SQLiteUserProvider : DataAccess
  {
    public static readonly TimeSpan LoginTimeout = TimeSpan.FromHours(8);

    /// <summary>
    /// Hex of the SHA-256 of the salt followed by the password, UTF-8 encoded; stored hashes must
    /// be made the same way for Login to match.
    /// </summary>
    internal static string Hash(string salt, string password)
    {
      using (var sha = SHA256.Create())
        return Utils.byte2HexString(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password)));
    }

    public bool Login(string name, string password, out UserNode? user)
    {
      user = null;
      // With no such user, FirstOrDefault gives the default tuple, whose hash is null, so the
      // check below rejects it.
      var found = Query("SELECT salt, hash, permissions FROM users WHERE name = @name",
        r => (salt: r.GetString(0), hash: r.GetString(1), permissions: r.GetString(2)), ("@name", name)).FirstOrDefault();
      if (found.hash == null || found.hash != Hash(found.salt, password))
        return false;
      // The credential is a new GUID written as 32 hex digits without dashes.
      user = new UserNode(Guid.NewGuid().ToString("N")) { UserName = name, Permissions = found.permissions, Expires = DateTime.Now + LoginTimeout };
      // Expiry is stored as ticks so VerifyLogin can rebuild the exact DateTime.
      Execute("INSERT INTO logins(token, name, expires) VALUES(@token, @name, @expires)",
        ("@token", user.Credential), ("@name", name), ("@expires", user.Expires.Ticks));
      return true;
    }

    /// <summary>True for a credential that Login issued and that has not timed out; fills in the user.</summary>
    public bool VerifyLogin(UserNode user)
    {
      // Because of the join, a token whose user row is gone finds nothing, and the default tuple
      // then has a null name.
      var found = Query("SELECT u.name, u.permissions, l.expires FROM logins l JOIN users u ON u.name = l.name WHERE l.token = @token",
        r => (name: r.GetString(0), permissions: r.GetString(1), expires: new DateTime(r.GetInt64(2))), ("@token", user.Credential)).FirstOrDefault();
      // A refused token leaves the passed user object unchanged.
      if (found.name == null || found.expires < DateTime.Now)
        return false;
      user.UserName = found.name;
      user.Permissions = found.permissions;
      user.Expires = found.expires;
      return true;
    }

    /// <summary>
    /// Null both when no licence row exists and when its request column is null.
    /// </summary>
    public string? GetLicenseRequest(string guid) =>
      Query("SELECT request FROM licenses WHERE guid = @guid", r => r.IsDBNull(0) ? null : r.GetString(0), ("@guid", guid)).FirstOrDefault();

    public string? GetRawLicense(string guid) =>
      Query("SELECT license FROM licenses WHERE guid = @guid", r => r.IsDBNull(0) ? null : r.GetString(0), ("@guid", guid)).FirstOrDefault();

    public void SetLicenseRequest(string guid, string request, UserNode? user)
    {
      // Upsert by guid; an existing row keeps its license column.
      Execute(@"INSERT INTO licenses(guid, request, updated_by) VALUES(@guid, @request, @user)
        ON CONFLICT(guid) DO UPDATE SET request = excluded.request, updated_by = excluded.updated_by",
        ("@guid", guid), ("@request", request), ("@user", user?.UserName));
    }
  }
}
