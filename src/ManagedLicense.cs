/*
 * Wraps a license key, a seat count and a signature string in a System.ComponentModel License
 * whose Dispose releases nothing.
 */
using System.ComponentModel;

internal class ManagedLicense : License
{
    private string _licenseKey;
    private string _key;
    private int _quantity;

    /// <summary>
    /// The signature is the last constructor argument and the quantity sits in the middle, so
    /// positional calls must keep that order.
    /// </summary>
    public ManagedLicense(string licenseKey, int quantity, string key)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _key = key;
    }

    public override string LicenseKey => _licenseKey;
    public string Signature => _key;
    public int Seats => _quantity;
    public override void Dispose()
    {
    }
}
