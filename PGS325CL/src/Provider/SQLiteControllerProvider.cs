/*
 * Keeps controllers in the controllers table keyed by mac: lookups map rows to ControllerNode, and
 * AddOrUpdateDevice inserts or updates.
 */
using System.Collections.Generic;
using System.Linq;

namespace PGS325CL.Provider
{
  public class SQLiteControllerProvider : DataAccess
  {
    const string select = "SELECT ip, mac, device_id, scan_ultrasonic FROM controllers";

    /// <summary>
    /// device_id is read as an int and narrowed to short for the constructor.
    /// </summary>
    static ControllerNode Read(Microsoft.Data.Sqlite.SqliteDataReader r) =>
      new ControllerNode(r.GetString(0), r.GetString(1), (short)r.GetInt32(2)) { scan_ultrasonic = r.GetInt32(3) };

    /// <summary>
    /// Null when the mac is not stored.
    /// </summary>
    public ControllerNode? GetDeviceByMAC(string mac) => Query(select + " WHERE mac = @mac", Read, ("@mac", mac)).FirstOrDefault();

    public List<ControllerNode> GetAllDevices() => Query(select, Read);

    public void AddOrUpdateDevice(ControllerNode node, UserNode? user)
    {
      // Upsert on mac: a new mac inserts a row, and a known one has ip, device_id, scan_ultrasonic
      // and updated_by replaced; updated_by is null when user is null.
      Execute(@"INSERT INTO controllers(mac, ip, device_id, scan_ultrasonic, updated_by) VALUES(@mac, @ip, @id, @scan, @user)
        ON CONFLICT(mac) DO UPDATE SET ip = excluded.ip, device_id = excluded.device_id,
        scan_ultrasonic = excluded.scan_ultrasonic, updated_by = excluded.updated_by",
        ("@mac", node.mac), ("@ip", node.ip), ("@id", node.device_id), ("@scan", node.scan_ultrasonic), ("@user", user?.UserName));
    }
  }
}
