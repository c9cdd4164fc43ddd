/*
 * Holds server and database settings as a plain property bag: each property reads and writes its
 * own backing field with no validation or conversion, so a stored value, including a null string,
 * comes back unchanged. Properties down to ProgRootDir have public setters and are written and
 * read by XmlSerializer. The SQL and Unicode properties are marked XmlIgnore and have internal
 * setters, so only code in the same assembly can fill them and they never appear in the XML. No
 * property depends on another, so they can be set in any order.
 */
#pragma warning disable
namespace Brironix.ERPAnalyser.Detection.ServerInfo
{
  using System.Xml.Serialization;

  /// <summary>
  /// AnonymousType=true makes the serializer treat this class as an anonymous schema type, one
  /// defined inline within an element rather than as a named type.
  /// </summary>
  [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
  public class BrironixServerInfo {
    
    private string oProPathField;
    
    /// <summary>
    /// Value-type fields such as this one start at 0 or false, and an unset field serializes the
    /// same as one deliberately set to 0 or false.
    /// </summary>
    private int dBLevelField;
    
    private string dBPatchLevelField;
    
    private string appServerProVersionField;
    
    private string appServerDBTypeField;
    
    private bool isDBReadOnlyField;
    
    private decimal serialNumField;
    
    private int maxUsersField;
    
    private string dSNField;
    
    private string fileDSNField;
    
    private string companyListField;
    
    private string openEdgeDBPathField;

    private string progRootDirField;

    private bool isUnicodeField;

    private string sQLDatabaseNameField;
    
    private string sQLHostNameField;
    
    private bool sQLIntegratedSecurityField;
    
    private string sQLUserIDField;
    
    private string sQLPasswordField;

    /// <summary>
    /// With no XmlElement attribute to rename it, the serializer uses the member name as written,
    /// so the element is the lower-case oProPath.
    /// </summary>
    public string oProPath {
      get {
        return this.oProPathField;
      }
      set {
        this.oProPathField = value;
      }
    }
    
    public int DBLevel {
      get {
        return this.dBLevelField;
      }
      set {
        this.dBLevelField = value;
      }
    }
    
    public string DBPatchLevel {
      get {
        return this.dBPatchLevelField;
      }
      set {
        this.dBPatchLevelField = value;
      }
    }
    
    public string AppServerProVersion {
      get {
        return this.appServerProVersionField;
      }
      set {
        this.appServerProVersionField = value;
      }
    }
    
    public string AppServerDBType {
      get {
        return this.appServerDBTypeField;
      }
      set {
        this.appServerDBTypeField = value;
      }
    }
    
    public bool IsDBReadOnly {
      get {
        return this.isDBReadOnlyField;
      }
      set {
        this.isDBReadOnlyField = value;
      }
    }
    
    public decimal SerialNum {
      get {
        return this.serialNumField;
      }
      set {
        this.serialNumField = value;
      }
    }
    
    public int MaxUsers {
      get {
        return this.maxUsersField;
      }
      set {
        this.maxUsersField = value;
      }
    }
    
    public string DSN {
      get {
        return this.dSNField;
      }
      set {
        this.dSNField = value;
      }
    }
    
    public string FileDSN {
      get {
        return this.fileDSNField;
      }
      set {
        this.fileDSNField = value;
      }
    }

    public string CompanyList {
      get {
        return this.companyListField;
      }
      set {
        this.companyListField = value;
      }
    }

    public string OpenEdgeDBPath {
      get {
        return this.openEdgeDBPathField;
      }
      set {
        this.openEdgeDBPathField = value;
      }
    }

    public string ProgRootDir {
      get {
        return this.progRootDirField;
      }
      set {
        this.progRootDirField = value;
      }
    }

    /// <summary>
    /// The internal setter stops callers outside the assembly from assigning this property, and
    /// XmlIgnore means it is never restored when XML is deserialized.
    /// </summary>
    [XmlIgnore]
    public bool IsUnicode {
      get {
        return this.isUnicodeField;
      }
      internal set {
        this.isUnicodeField = value;
      }
    }

    [XmlIgnore]
    public string SQLDatabaseName {
      get {
        return this.sQLDatabaseNameField;
      }
      internal set {
        this.sQLDatabaseNameField = value;
      }
    }
    
    [XmlIgnore]
    public string SQLHostName {
      get {
        return this.sQLHostNameField;
      }
      internal set {
        this.sQLHostNameField = value;
      }
    }
    
    [XmlIgnore]
    public bool SQLIntegratedSecurity {
      get {
        return this.sQLIntegratedSecurityField;
      }
      internal set {
        this.sQLIntegratedSecurityField = value;
      }
    }
    
    [XmlIgnore]
    public string SQLUserID {
      get {
        return this.sQLUserIDField;
      }
      internal set {
        this.sQLUserIDField = value;
      }
    }
    
    /// <summary>
    /// The password is kept as a plain string in memory, and XmlIgnore stops it from being written
    /// to serialized output.
    /// </summary>
    [XmlIgnore]
    public string SQLPassword {
      get {
        return this.sQLPasswordField;
      }
      internal set {
        this.sQLPasswordField = value;
      }
    }
  }
}
