/*
 * Reads and writes the sensors table, where controller MAC, line number and code identify a
 * sensor. Every query uses the shared column list and reader, so each one yields full SensorNode
 * objects. Writes are either an upsert of a whole sensor or an update of its last report, and
 * GetRecentStatesByControllerMac packs the stored rows back into the controller's report bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PGS325CL.Provider
{
  public class SQLiteSensorProvider : DataAccess
  {
    const string select = "SELECT node_mac, line_no, code, online, state, is_private FROM sensors";

    /// <summary>
    /// Column indexes follow the order in select; is_private is set after construction because the
    /// constructor has no parameter for it.
    /// </summary>
    static SensorNode Read(Microsoft.Data.Sqlite.SqliteDataReader r) =>
      new SensorNode(r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4)) { is_private = r.GetInt32(5) };

    public SensorNode? GetSensorByMacAndCode(string mac, int line, int code) =>
      Query(select + " WHERE node_mac = @mac AND line_no = @line AND code = @code", Read,
        ("@mac", mac), ("@line", line), ("@code", code)).FirstOrDefault();

    public List<SensorNode> GetAllUltrasonics() => Query(select, Read);

    public void AddOrUpdateSensor(SensorNode sensor, UserNode? user)
    {
      // On the three-column key an existing row is updated instead of inserted; updated_by is null
      // when no user is given.
      Execute(@"INSERT INTO sensors(node_mac, line_no, code, online, state, is_private, updated_by)
        VALUES(@mac, @line, @code, @online, @state, @private, @user)
        ON CONFLICT(node_mac, line_no, code) DO UPDATE SET online = excluded.online, state = excluded.state,
        is_private = excluded.is_private, updated_by = excluded.updated_by",
        ("@mac", sensor.node_mac), ("@line", sensor.line_no), ("@code", sensor.code), ("@online", sensor.online),
        ("@state", sensor.state), ("@private", sensor.is_private), ("@user", user?.UserName));
    }

    /// <summary>Records the sensor's online flag and state as last reported, with the time.</summary>
    public void SetOnlineUltrasonic(SensorNode sensor, UserNode? user)
    {
      // Unlike AddOrUpdateSensor, this changes nothing when the sensor has no row yet; the local
      // time is stored as sortable text.
      Execute(@"UPDATE sensors SET online = @online, state = @state, online_at = @at, updated_by = @user
        WHERE node_mac = @mac AND line_no = @line AND code = @code",
        ("@online", sensor.online), ("@state", sensor.state), ("@at", DateTime.Now.ToString("s")), ("@user", user?.UserName),
        ("@mac", sensor.node_mac), ("@line", sensor.line_no), ("@code", sensor.code));
    }

    /// <summary>
    /// The controller's 40-byte report rebuilt from its stored sensors: 20 bytes of online bits, then
    /// 20 of state bits, bit (line - 1) * 32 + code of each, lowest bit of a byte first.
    /// </summary>
    public byte[] GetRecentStatesByControllerMac(string mac)
    {
      var states = new byte[40];
      foreach (var s in Query(select + " WHERE node_mac = @mac", Read, ("@mac", mac)))
      {
        int bit = (s.line_no - 1) * 32 + s.code;
        states[bit / 8] |= (byte)(s.online << (bit % 8));
        states[20 + bit / 8] |= (byte)(s.state << (bit % 8));
      }
      return states;
    }
  }
}
