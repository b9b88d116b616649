/*
 * A licence request, or a licence: the product, its owner and customer, the validity window in Unix
 * seconds and this machine's identifiers. A request carries the auth "wait"; the licence that an
 * issuer answers it with carries the issuer's auth. Both are kept as JSON text.
 */
using Newtonsoft.Json;
using System;

namespace PGS325CL.Provider.Nodes
{
  public class ActivationNode
  {
    public string productOwner = "", ownerCompany = "", productName = "", productIdentity = "", productVersion = "";
    public string customerName = "";
    public int licenseNoOfYears;
    public long licenseStartDate, licenseEndDate;
    public string c = "", cpu = "", bios = "";
    public string auth = "";

    public ActivationNode()
    {
    }

    /// <summary>A licence from its text; an empty text gives a node that approves nothing.</summary>
    public ActivationNode(string? text)
    {
      if (!string.IsNullOrEmpty(text))
        Serialize(text!);
    }

    [JsonIgnore]
    public string LicenseRequest => JsonConvert.SerializeObject(this);

    /// <summary>Loads the fields from the text of a request or a licence.</summary>
    public void Serialize(string text) => JsonConvert.PopulateObject(text, this);

    [JsonIgnore]
    public bool IsOutDated => DateTimeOffset.Now.ToUnixTimeSeconds() > licenseEndDate;

    [JsonIgnore]
    public string LicenseIn =>
      $"{DateTimeOffset.FromUnixTimeSeconds(licenseStartDate).LocalDateTime:yyyy-MM-dd HH:mm} ~ {DateTimeOffset.FromUnixTimeSeconds(licenseEndDate).LocalDateTime:yyyy-MM-dd HH:mm}";

    /// <summary>
    /// True when this licence names the request's product and machine, carries an issuer's auth and
    /// is in force now.
    /// </summary>
    public bool IsApprovedWith(ActivationNode request)
    {
      long now = DateTimeOffset.Now.ToUnixTimeSeconds();
      return productIdentity != "" && productIdentity == request.productIdentity
        && c == request.c && cpu == request.cpu && bios == request.bios
        && auth != "" && auth != "wait"
        && licenseStartDate <= now && now <= licenseEndDate;
    }
  }
}
