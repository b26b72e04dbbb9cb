/*
 * Loads and saves one shared settings object kept as JSON beside the plugin. The object holds
 * default seller details, the portal and environment choice, automation and printing options, and
 * per-GSTIN company profiles. Instance builds it once through Load, which reads config.json from
 * the path GetConfigFilePath picks. Load then calls AutoPopulateDefaultsFromAppIfEmpty, which
 * fills blank seller fields by reflecting into a host-application type when one is loaded.
 * GetActiveCompanyProfile returns a stored profile or one copied from the root fields, the URL
 * getters choose production or sandbox from Environment, and Save writes the whole object back to
 * the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace EInvoiceEWB.Config
{
    /// <summary>
    /// Multi-Company JSON configuration model loader.
    /// Stores independent profile, password, and threshold configurations for each company by GSTIN.
    /// Auto-pre-fills missing configuration details from the main host Inventory+ application via reflection at runtime.
    /// </summary>
    public class EInvoiceSettings
    {
        /// <summary>
        /// Null until Instance is first read. Load never returns null, so after that every read
        /// returns this same object, and changes made through its setters stay in memory whether or
        /// not Save is called.
        /// </summary>
        private static EInvoiceSettings _instance;
        private static readonly object _lock = new object();

        public static EInvoiceSettings Instance
        {
            get
            {
                // The check outside the lock skips locking once the object exists. The check
                // inside it stops a second thread that passed the outer check at the same time
                // from running Load again and replacing the first result.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = Load();
                        }
                    }
                }
                return _instance;
            }
        }

        public string GetEffectivePortalUrl()
        {
            // Only "Sandbox", in any case, selects the sandbox. Any other value, including null or
            // empty, selects PortalUrl.
            bool isSandbox = string.Equals(Environment, "Sandbox", StringComparison.OrdinalIgnoreCase);
            return isSandbox ? SandboxPortalUrl : PortalUrl;
        }

        public string GetEffectiveLoginUrl()
        {
            bool isSandbox = string.Equals(Environment, "Sandbox", StringComparison.OrdinalIgnoreCase);
            if (isSandbox)
            {
                // A null SandboxPortalUrl falls back to the built-in sandbox host. Trailing
                // slashes are trimmed so exactly one slash precedes the client path; for example,
                // "base/" becomes "base/einvapiclient/".
                string sBase = (SandboxPortalUrl ?? "https://einv-apisandbox.nic.in").TrimEnd('/');
                return sBase + "/einvapiclient/";
            }
            else
            {
                // Surrounding whitespace is trimmed. A URL that already contains "login" anywhere,
                // in any case, is returned unchanged on either branch below.
                string pUrl = (PortalUrl ?? "https://einvoice1.gst.gov.in").Trim();
                // On the e-way bill host the login page is "login.aspx". Every other host gets
                // "/Home/Login"; for example, "host/" becomes "host/Home/Login".
                if (pUrl.IndexOf("ewaybillgst.gov.in", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return pUrl.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0 ? pUrl : pUrl.TrimEnd('/') + "/login.aspx";
                }

                return pUrl.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0 
                    ? pUrl 
                    : pUrl.TrimEnd('/') + "/Home/Login";
            }
        }

        // ------DEFAULT PORTAL ACTIVE VALUES (Fallback if specific GSTIN profile is missing) ------
        public string SellerGstin { get; set; } = "";
        public string LegalName { get; set; } = "";
        public string TradeName { get; set; } = "";
        public string Address1 { get; set; } = "";
        public string City { get; set; } = "";
        /// <summary>
        /// PinCode and StateCode start non-blank, so AutoPopulateDefaultsFromAppIfEmpty fills them
        /// only when the JSON sets them blank.
        /// </summary>
        public string PinCode { get; set; } = "560001";
        public string StateCode { get; set; } = "29";

        public string Environment { get; set; } = "Production";
        public string PortalUrl { get; set; } = "https://einvoice1.gst.gov.in";
        public string SandboxPortalUrl { get; set; } = "https://einv-apisandbox.nic.in";
        
        public string PortalUsername { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";

        public bool AutoGenerateB2B { get; set; } = true;
        public bool AutoGenerateEwbAbove50k { get; set; } = true;
        public decimal EwbThresholdAmount { get; set; } = 50000.00m;
        public int DefaultDistanceKm { get; set; } = 25;

        public int WatchdogTimeoutSeconds { get; set; } = 8;
        public string PosTimeoutAction { get; set; } = "OpenQueueImmediately";
        public bool EnableSessionHeartbeat { get; set; } = true;
        public int HeartbeatIntervalMinutes { get; set; } = 10;
        public bool ShowQrOnThermal { get; set; } = true;
        public int QrDimensionPixels { get; set; } = 180;
        public bool AutoPrintAfterIrn { get; set; } = true;
        
        public int LogRetentionDays { get; set; } = 30;
        public string LogLevel { get; set; } = "ErrorOnly";
        public bool AutoPurgeTempQrBitmaps { get; set; } = true;

        // ------ MULTI-COMPANY SETTINGS DICTIONARY (KEYED BY GSTIN) ------
        public Dictionary<string, CompanyProfile> Companies { get; set; } = new Dictionary<string, CompanyProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The lookup uses the comparer the dictionary was created with, which in the initializer
        /// ignores case.
        /// </summary>
        public CompanyProfile GetActiveCompanyProfile(string gstin)
        {
            // A blank GSTIN or an unknown one falls through. The fallback is a new object on every
            // call, so edits to it are lost. A found profile is the stored instance, so edits to
            // it are kept and written by Save.
            if (!string.IsNullOrWhiteSpace(gstin) && Companies.TryGetValue(gstin, out var prof))
            {
                return prof;
            }

            // Fallback to default root profile properties
            return new CompanyProfile
            {
                Gstin = SellerGstin,
                LegalName = LegalName,
                TradeName = TradeName,
                Address1 = Address1,
                City = City,
                PinCode = PinCode,
                StateCode = StateCode,
                PortalUsername = PortalUsername,
                EncryptedPassword = EncryptedPassword
            };
        }

        public void AutoPopulateDefaultsFromAppIfEmpty()
        {
            // The method returns only when both GSTIN and legal name are set. Otherwise each blank
            // root field may be filled, and fields that already have a value are left as they are.
            if (!string.IsNullOrWhiteSpace(SellerGstin) && !string.IsNullOrWhiteSpace(LegalName))
            {
                return; // Already explicitly configured
            }

            // Any exception ends population silently. Fields assigned before the exception keep
            // their new values.
            try
            {
                // The assembly-qualified name is tried first. If that assembly cannot be resolved,
                // the assemblies already loaded are scanned and the first one defining the type
                // wins.
                var glossaryType = Type.GetType("InventoryPlus.Library.GlobalProperty, InventoryPlus");
                if (glossaryType == null)
                {
                    glossaryType = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType("InventoryPlus.Library.GlobalProperty"))
                        .FirstOrDefault(t => t != null);
                }

                if (glossaryType != null)
                {
                    // The chain runs from a public static Instance to a public CompanySettings
                    // instance property. A missing link at any step leaves every field unchanged.
                    var instanceProp = glossaryType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                    var globalInstance = instanceProp?.GetValue(null);

                    if (globalInstance != null)
                    {
                        var companyProp = glossaryType.GetProperty("CompanySettings", BindingFlags.Public | BindingFlags.Instance);
                        var companySettingsObj = companyProp?.GetValue(globalInstance);

                        if (companySettingsObj != null)
                        {
                            var csType = companySettingsObj.GetType();
                            
                            // Property names must match exactly. A missing property yields null
                            // and its field is skipped. Values pass through ToString, so a
                            // non-string value is copied as its text form.
                            var tinNoProp = csType.GetProperty("tin_no");
                            var nameProp = csType.GetProperty("name");
                            var propOperatorProp = csType.GetProperty("Properator");
                            var addr1Prop = csType.GetProperty("address1");
                            var addr2Prop = csType.GetProperty("address2");
                            var zipProp = csType.GetProperty("zipcode");
                            var stateProp = csType.GetProperty("state");

                            string extractedTin = tinNoProp?.GetValue(companySettingsObj)?.ToString();
                            string extractedName = nameProp?.GetValue(companySettingsObj)?.ToString();
                            string extractedTrade = propOperatorProp?.GetValue(companySettingsObj)?.ToString();
                            string extractedAddr1 = addr1Prop?.GetValue(companySettingsObj)?.ToString();
                            string extractedAddr2 = addr2Prop?.GetValue(companySettingsObj)?.ToString();
                            string extractedPin = zipProp?.GetValue(companySettingsObj)?.ToString();
                            string extractedState = stateProp?.GetValue(companySettingsObj)?.ToString();

                            if (string.IsNullOrWhiteSpace(SellerGstin) && !string.IsNullOrWhiteSpace(extractedTin)) SellerGstin = extractedTin.Trim();
                            if (string.IsNullOrWhiteSpace(LegalName) && !string.IsNullOrWhiteSpace(extractedName)) LegalName = extractedName.Trim();
                            if (string.IsNullOrWhiteSpace(TradeName) && !string.IsNullOrWhiteSpace(extractedTrade)) TradeName = extractedTrade.Trim();
                            if (string.IsNullOrWhiteSpace(Address1) && !string.IsNullOrWhiteSpace(extractedAddr1)) Address1 = extractedAddr1.Trim();
                            // City is taken from the second address line.
                            if (string.IsNullOrWhiteSpace(City) && !string.IsNullOrWhiteSpace(extractedAddr2)) City = extractedAddr2.Trim();
                            if (string.IsNullOrWhiteSpace(PinCode) && !string.IsNullOrWhiteSpace(extractedPin)) PinCode = extractedPin.Trim();
                            // The state value is copied as text, with no conversion.
                            if (string.IsNullOrWhiteSpace(StateCode) && !string.IsNullOrWhiteSpace(extractedState)) StateCode = extractedState.Trim();
                        }
                    }
                }
            }
            catch
            {
                // Fail silently
            }
        }

        public static string GetConfigFilePath()
        {
            // The directory of the running plugin assembly is both the first place searched and
            // the last fallback.
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            // 1. Check directly inside the plugin folder (e.g. C:\...\plugins\EInvoiceEWB\config.json)
            if (!string.IsNullOrEmpty(assemblyDir) && File.Exists(Path.Combine(assemblyDir, "config.json")))
            {
                return Path.Combine(assemblyDir, "config.json");
            }
            
            // 2. Check inside the Plugin\EInvoiceEWB root application folder
            string packagingPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugin", "EInvoiceEWB");
            // If this folder exists, its path is returned even when it holds no config.json. A
            // first Save then creates the file there, and later loads find it at the same place.
            if (Directory.Exists(packagingPath))
            {
                return Path.Combine(packagingPath, "config.json");
            }
            
            // When neither check matched, the path is in the assembly directory, or the app base
            // directory if that is null, whether or not the file exists.
            return Path.Combine(assemblyDir ?? AppDomain.CurrentDomain.BaseDirectory, "config.json");
        }

        public static EInvoiceSettings Load()
        {
            try
            {
                string configPath = GetConfigFilePath();
                
                // A missing file, a JSON literal null, or any read or parse error all end in the
                // default object. Errors are only written to the console.
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    // Keys absent from the file keep the values from the property initializers.
                    var loaded = JsonConvert.DeserializeObject<EInvoiceSettings>(json);
                    if (loaded != null)
                    {
                        loaded.AutoPopulateDefaultsFromAppIfEmpty();
                        return loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[EInvoiceSettings] Error loading config: " + ex.Message);
            }

            var fallback = new EInvoiceSettings();
            fallback.AutoPopulateDefaultsFromAppIfEmpty();
            return fallback;
        }

        public void Save()
        {
            try
            {
                string configPath = GetConfigFilePath();
                // Every public instance property is written, including Companies and the stored
                // password values. The static Instance is not part of the output.
                string updatedJson = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(configPath, updatedJson);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[EInvoiceSettings] Error saving config: " + ex.Message);
                // Rethrown so the caller can tell the user the settings were not saved.
                throw;
            }
        }
    }

    /// <summary>
    /// Holds seller identity and portal login for one GSTIN. Its PinCode and StateCode defaults
    /// match the root ones, so a JSON entry that omits them gets these defaults and not the root's
    /// current values.
    /// </summary>
    public class CompanyProfile
    {
        public string Gstin { get; set; } = string.Empty;
        public string LegalName { get; set; } = string.Empty;
        public string TradeName { get; set; } = string.Empty;
        public string Address1 { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string PinCode { get; set; } = "560001";
        public string StateCode { get; set; } = "29";
        public string PortalUsername { get; set; } = string.Empty;
        public string EncryptedPassword { get; set; } = string.Empty;
    }
}
