using System;
using System.Security.Cryptography;
using System.Globalization;


internal class ConfigEntry {
    private string _titleField;

    private string _descriptionField;

    private int _levelField;

    private bool _enabledField;

    private ConfigMode _modeField;

    private bool _hiddenField;

    private System.Security.Cryptography.RSACryptoServiceProvider _signingProvider;

    private byte[] _keyDataField;

    private byte[] _secretDataField;

    public ConfigEntry() {
        this._levelField = 1;
        this._hiddenField = true;
        this._signingProvider = CryptoXmlHelper.CreateRSA();
    }

    public string Title {
        get {
            return this._titleField;
        }
        set {
            this._titleField = value;
        }
    }

    public string Description {
        get {
            return this._descriptionField;
        }
        set {
            // A new description invalidates everything tied to the old one, so the provider is
            // replaced and both byte arrays are cleared; the KeyData and SecretData getters
            // rebuild them on next read.
            if (value != this._descriptionField) {
                this._descriptionField = value;
                this._signingProvider = CryptoXmlHelper.CreateRSA();
                this._keyDataField = null;
                this._secretDataField = null;
            }
        }
    }

    public int Level {
        get {
            return this._levelField;
        }
        set {
            // Values outside 1 to 65535 throw before any state changes, so a rejected value leaves
            // the cached key material intact.
            if (value < 1 || value > 65535) {
                throw new System.ArgumentOutOfRangeException("value", "port can be from 1 to 65535");
            }
            // Setting the current value again keeps the cached arrays, which avoids a needless
            // rebuild.
            if (value != this._levelField) {
                this._levelField = value;
                this._keyDataField = null;
                this._secretDataField = null;
            }
        }
    }

    public bool Enabled {
        get {
            return this._enabledField;
        }
        set {
            this._enabledField = value;
        }
    }

    public ConfigMode Mode {
        get {
            return this._modeField;
        }
        set {
            this._modeField = value;
        }
    }

    public bool Hidden {
        get {
            return this._hiddenField;
        }
        set {
            this._hiddenField = value;
        }
    }

    /// <summary>
    /// Maps Hidden to a number: 0 when hidden, 1 otherwise.
    /// </summary>
    public int Status {
        get {
            return (this._hiddenField ? 0 : 1);
        }
    }

    internal System.Security.Cryptography.RSACryptoServiceProvider SigningProvider {
        get {
            return this._signingProvider;
        }
    }

    internal byte[] KeyData {
        get {
            // Lazy: a null field triggers FillRecordHashes, which is expected to fill this field
            // before it is returned.
            if (((this._keyDataField == null))) {
                FileLicenseProvider.FillRecordHashes(this);
            }
            return this._keyDataField;
        }
        set {
            this._keyDataField = value;
        }
    }

    internal byte[] SecretData {
        get {
            if (((this._secretDataField == null))) {
                FileLicenseProvider.FillRecordHashes(this);
            }
            return this._secretDataField;
        }
        set {
            this._secretDataField = value;
        }
    }

    public virtual void Load(string path) {
        this.LoadXml(System.IO.File.ReadAllText(path));
    }

    public virtual void LoadXml(string profile) {
        System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(profile, System.Xml.XmlNodeType.Document, null);
        // DTDs are rejected, so a profile containing a DOCTYPE fails to load instead of being
        // expanded.
        reader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
        this.ReadFromXmlReader(reader);
        reader.Close();
    }

    public virtual string ToXml(bool wantPassword) {
        System.Xml.XmlTextWriter xmlTextWriter = null;
        string xmlString = null;
        System.IO.StringWriter sw = new System.IO.StringWriter();
        xmlTextWriter = new System.Xml.XmlTextWriter(sw);
        this.WriteXml(xmlTextWriter, wantPassword);
        xmlString = sw.ToString();
        xmlTextWriter.Close();
        sw.Close();
        return xmlString;
    }

    /// <summary>
    /// Fields are assigned directly rather than through the setters, so a loaded Key or IV is not
    /// cleared by a later Username or PortNumber element, and a loaded port is not range-checked.
    /// Elements may appear in any order; any unknown element throws.
    /// </summary>
    public virtual void ReadFromXmlReader(System.Xml.XmlReader reader) {
        reader.ReadStartElement();
        while (reader.IsStartElement()) {
            switch (reader.Name) {
                case "Server":
                    this._titleField = reader.ReadElementString();
                    continue;
                case "Username":
                    this._descriptionField = reader.ReadElementString();
                    continue;
                case "Password":
                    // The password is loaded into the existing provider, so a replacement made by
                    // the Description setter must happen before this, not after.
                    CryptoXmlHelper.HydratePassword(this._signingProvider, reader, "Password");
                    continue;
                case "IV":
                    this._secretDataField = CryptoXmlHelper.ReadBytesArray(reader, "IV");
                    continue;
                case "Key":
                    this._keyDataField = CryptoXmlHelper.ReadBytesArray(reader, "Key");
                    continue;
                case "PortNumber":
                    this._levelField = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                case "Authorize":
                    this._enabledField = bool.Parse(reader.ReadElementString());
                    continue;
                case "ConnectionModeField":
                    this._modeField = ((ConfigMode)(System.Enum.Parse(typeof(ConfigMode), reader.ReadElementString())));
                    continue;
                case "IsBrowserSettings":
                    this._hiddenField = bool.Parse(reader.ReadElementString());
                    continue;
                default:
                    throw new System.InvalidOperationException(string.Format("Elemenet {0} is not supported", reader.Name));
            }
        }
        reader.ReadEndElement();
    }

    public virtual void WriteXml(System.Xml.XmlWriter writer, bool wantPassword) {
        writer.WriteStartElement("ProxySettings");
        writer.WriteElementString("Server", this.Title);
        // Without wantPassword the description is left out, and reading that XML back keeps
        // whatever description the object already had.
        if (wantPassword) {
            writer.WriteElementString("Username", this.Description);
        }
        CryptoXmlHelper.WritePassword(this.SigningProvider, writer, "Password", wantPassword); 
        // Reading KeyData here may generate the key material as a side effect of serialization.
        writer.WriteElementString("Key", System.Convert.ToBase64String(this.KeyData));
        writer.WriteElementString("IV", System.Convert.ToBase64String(this.SecretData));
        writer.WriteElementString("PortNumber", this.Level.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Optional elements are written only when they differ from the defaults, and a missing
        // element leaves the constructor default on read. For example, Enabled false and Hidden
        // true produce neither element.
        if ((this.Enabled)) {
            writer.WriteElementString("Authorize", this.Enabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if ((this.Mode != default(ConfigMode))) {
            writer.WriteElementString("ConnectionModeField", this.Mode.ToString());
        }
        // Hidden defaults to true in the constructor, so only false is written.
        if ((!this.Hidden)) {
            writer.WriteElementString("IsBrowserSettings", this.Hidden.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        writer.WriteEndElement();
    }
}
