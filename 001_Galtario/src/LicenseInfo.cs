/// <summary>
/// Holds license and registration fields in a dictionary keyed by the Options enum, read from and
/// written to a text file of key=value lines. Load remembers the path and keeps only keys that
/// parse as Options members, ignoring case, and Save writes the entries back to that remembered
/// path, so Load has to run before Save. IsLicenseValid needs the product, registration and
/// activation codes: it checks the activation signature for a major version through
/// LicenseValidator, then matches the product code against the registration code and DisplayName
/// through KeyGenerator. IsVersionNumber and GetLicenseStatus both build on that check.
/// </summary>
internal class LicenseInfo {
    /// <summary>
    /// Set only by Load; Save writes to whatever path it holds.
    /// </summary>
    private string filePath;

    /// <summary>
    /// True only when all eight of these fields are present and not whitespace; ContactConsent,
    /// ComputerId, AutoActivation, ActivationDate and ActivationResult are not checked.
    /// </summary>
    internal bool HasRequiredDetails() {
        string value;
        if (!entries.TryGetValue(LicenseInfo.Options.FirstName, out value) || string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        if (!entries.TryGetValue(LicenseInfo.Options.LastName, out value) || string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        if (!entries.TryGetValue(LicenseInfo.Options.Email, out value) || string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        if (!entries.TryGetValue(LicenseInfo.Options.Company, out value) || string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        if (!entries.TryGetValue(LicenseInfo.Options.Country, out value) || string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        if (!entries.TryGetValue(LicenseInfo.Options.ProductCode, out value) || string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        if (!entries.TryGetValue(LicenseInfo.Options.RegistrationCode, out value) || string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        if (!entries.TryGetValue(LicenseInfo.Options.ActivationCode, out value)) {
            return false;
        }

        return !string.IsNullOrWhiteSpace(value);
    }

    internal bool HasActivationCode() {
        string value;
        if (entries.TryGetValue(LicenseInfo.Options.ActivationCode, out value)) {
            return !string.IsNullOrWhiteSpace(value);
        }

        return false;
    }

    /// <summary>
    /// The indexer returns null for missing fields and string.Concat treats null as empty, so a
    /// record with only LastName "Doe" yields " Doe ". This exact string goes to
    /// KeyGenerator.MatchesKey, so its spacing affects validation.
    /// </summary>
    internal string DisplayName {
        get {
            return string.Concat(new string[]{this[LicenseInfo.Options.FirstName], " ", this[LicenseInfo.Options.LastName], " ", this[LicenseInfo.Options.Company]});
        }
    }

    /// <summary>
    /// Reading an absent option returns null rather than throwing; writing adds or replaces, and a
    /// null value is still stored as present.
    /// </summary>
    internal string this[LicenseInfo.Options option] {
        get {
            string value;
            if (entries.TryGetValue(option, out value)) {
                return value;
            }

            return null;
        }

        set {
            entries[option] = value;
        }
    }

    internal void Load(string path) {
        filePath = path;
        // Clearing first means a missing file leaves the object empty rather than holding values
        // from an earlier load.
        entries.Clear();
        if (!System.IO.File.Exists(path)) {
            return;
        }

        System.Collections.Generic.IDictionary<string, string> values = ReadEntries(path);
        foreach (System.Collections.Generic.KeyValuePair<string, string> entry in values) {
            LicenseInfo.Options option;
            // Keys that name no member are dropped. Enum.TryParse also accepts numeric text, so a
            // key of "7" loads as ProductCode.
            if (System.Enum.TryParse<LicenseInfo.Options>(entry.Key, true, out option)) {
                entries[option] = entry.Value;
            }
        }
    }

    internal void Save() {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // Iterating the enum fixes the output order from FirstName to ActivationResult, whatever
        // order the entries were added in. Values are written without quotes.
        foreach (LicenseInfo.Options option in System.Enum.GetValues(typeof(LicenseInfo.Options))) {
            string value;
            if (entries.TryGetValue(option, out value)) {
                builder.AppendFormat("{0}={1}", (object)option.ToString(), (object)value);
                builder.AppendLine();
            }
        }

        // UTF8Encoding(false) writes the file without a byte order mark.
        System.IO.File.WriteAllText(filePath, builder.ToString(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Returns a case-insensitive dictionary, which is empty when the file is missing or reading it
    /// throws for any reason.
    /// </summary>
    internal static System.Collections.Generic.IDictionary<string, string> ReadEntries(string path) {
        System.Collections.Generic.Dictionary<string, string> result = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        if (!System.IO.File.Exists(path)) {
            return result;
        }

        string[] lines;
        try {
            lines = System.IO.File.ReadAllLines(path);
        } catch (System.Exception) {
            return result;
        }

        foreach (string line in lines) {
            // Splitting at the first '=' only lets values contain '='. RemoveEmptyEntries turns
            // lines such as "Email=" or "=x" into a single part, so they are skipped.
            string[] parts = line.Split(new char[]{'='}, 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) {
                continue;
            }

            // Drops the leading quote and the last character, for example "Acme" in quotes becomes
            // Acme.
            if (parts[0].StartsWith("\"", System.StringComparison.Ordinal)) {
                parts[0] = parts[0].Substring(1, parts[0].Length - 2);
            }

            if (parts[1].StartsWith("\"", System.StringComparison.Ordinal)) {
                parts[1] = parts[1].Substring(1, parts[1].Length - 2);
            }

            // A later line with the same key, ignoring case, overwrites an earlier one.
            result[parts[0]] = parts[1];
        }

        return result;
    }

    /// <summary>
    /// Takes the major number from the text before the first dot: "12.3.1" gives 12 and "5" gives
    /// 5. ".5" has its dot at index 0, so the whole string is parsed and fails.
    /// </summary>
    internal bool IsVersionNumber(string version) {
        if (string.IsNullOrEmpty(version)) {
            return false;
        }

        int dotIndex = version.IndexOf('.');
        string majorPart = dotIndex > 0 ? version.Substring(0, dotIndex) : version;
        int major;
        if (!int.TryParse(majorPart, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out major)) {
            return false;
        }

        return IsLicenseValid(major);
    }

    /// <summary>
    /// Fails fast on any empty code. Only after the signature check passes for this version is the
    /// product code matched.
    /// </summary>
    internal bool IsLicenseValid(int version) {
        string productCode = this[LicenseInfo.Options.ProductCode];
        string registrationCode = this[LicenseInfo.Options.RegistrationCode];
        string activationCode = this[LicenseInfo.Options.ActivationCode];
        if (string.IsNullOrEmpty(productCode) || string.IsNullOrEmpty(registrationCode) || string.IsNullOrEmpty(activationCode)) {
            return false;
        }

        if (!LicenseValidator.VerifyLicenseSignature(registrationCode, activationCode, version)) {
            return false;
        }

        return KeyGenerator.MatchesKey(productCode, registrationCode, DisplayName);
    }

    /// <summary>
    /// Returns 0 when the license is invalid; otherwise returns the ProductCode byte of a
    /// LicenseKey built from the stored product code.
    /// </summary>
    internal byte GetLicenseStatus(int version) {
        if (!IsLicenseValid(version)) {
            return 0;
        }

        return new LicenseKey(this[LicenseInfo.Options.ProductCode]).ProductCode;
    }

    /// <summary>
    /// DateTime.MaxValue means "no date". With three dot-separated parts the middle one is read;
    /// with two parts or more than three, the first part is read only if it has eight characters.
    /// The chosen part must match yyyyMMdd exactly.
    /// </summary>
    internal static System.DateTime ParseActivationDate(string value) {
        if (string.IsNullOrEmpty(value)) {
            return System.DateTime.MaxValue;
        }

        string[] parts = value.Split('.', System.StringSplitOptions.None);
        if (parts.Length == 1) {
            return System.DateTime.MaxValue;
        }

        string datePart;
        if (parts.Length == 3) {
            datePart = parts[1];
        } else if (parts[0].Length == 8) {
            datePart = parts[0];
        } else {
            return System.DateTime.MaxValue;
        }

        System.DateTime date;
        if (!System.DateTime.TryParseExact(datePart, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date)) {
            return System.DateTime.MaxValue;
        }

        return date;
    }

    /// <summary>
    /// Per-instance store behind the indexer, Load and Save; an absent key means the field is
    /// unset.
    /// </summary>
    private readonly System.Collections.Generic.IDictionary<LicenseInfo.Options, string> entries = new System.Collections.Generic.Dictionary<LicenseInfo.Options, string>();

    public LicenseInfo() {
    }

    /// <summary>
    /// Member names double as file keys: Save writes ToString names and Load parses them back, so
    /// renaming a member stops existing files from loading that field.
    /// </summary>
    internal enum Options : int {
        FirstName = 0,
        LastName = 1,
        Email = 2,
        Company = 3,
        Country = 4,
        ContactConsent = 5,
        ComputerId = 6,
        ProductCode = 7,
        RegistrationCode = 8,
        ActivationCode = 9,
        AutoActivation = 10,
        ActivationDate = 11,
        ActivationResult = 12,
    }
}
