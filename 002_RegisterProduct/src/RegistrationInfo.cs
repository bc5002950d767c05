/*
 * Holds registration fields keyed by an enum, reads and writes them as "Key"="Value" lines, and
 * decides whether the stored codes form a valid license. LoadFromFile records the path that
 * SaveToFile later writes to, so SaveToFile depends on a prior LoadFromFile call. License checks
 * run from IsVersionValid or GetLicenseType into IsLicenseValid, which requires the product,
 * registration and activation codes before delegating to LicenseChecker and KeyCodec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

internal class RegistrationInfo {
    private readonly IDictionary<RegistrationInfo.Options, string> values = new Dictionary<RegistrationInfo.Options, string>();
    private string filePath;

    internal bool IsRegistrationComplete()
    {
        string s;
        // All eight listed fields must be present and non-whitespace; the remaining options, such
        // as ContactConsent or ComputerId, are not required.
        return this.values.TryGetValue(RegistrationInfo.Options.FirstName, out s) && !string.IsNullOrWhiteSpace(s) &&
               this.values.TryGetValue(RegistrationInfo.Options.LastName, out s) && !string.IsNullOrWhiteSpace(s) &&
               this.values.TryGetValue(RegistrationInfo.Options.Email, out s) && !string.IsNullOrWhiteSpace(s) &&
               this.values.TryGetValue(RegistrationInfo.Options.Company, out s) && !string.IsNullOrWhiteSpace(s) &&
               this.values.TryGetValue(RegistrationInfo.Options.Country, out s) && !string.IsNullOrWhiteSpace(s) &&
               this.values.TryGetValue(RegistrationInfo.Options.ProductCode, out s) && !string.IsNullOrWhiteSpace(s) &&
               this.values.TryGetValue(RegistrationInfo.Options.RegistrationCode, out s) && !string.IsNullOrWhiteSpace(s) &&
               this.values.TryGetValue(RegistrationInfo.Options.ActivationCode, out s) && !string.IsNullOrWhiteSpace(s);
    }

    internal bool HasActivationCode() => this.values.TryGetValue(RegistrationInfo.Options.ActivationCode, out string s) && !string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Missing parts concatenate as empty, so "Ann", "Lee" and no company give "Ann Lee " with a
    /// trailing space; this exact string feeds KeyCodec.VerifyKey, so changing its format changes
    /// verification.
    /// </summary>
    internal string DisplayName => this[RegistrationInfo.Options.FirstName] + " " + this[RegistrationInfo.Options.LastName] + " " + this[RegistrationInfo.Options.Company];

    internal string this[RegistrationInfo.Options option]
    {
      // An absent option yields null instead of throwing.
      get => this.values.TryGetValue(option, out string value) ? value : null;
      set => this.values[option] = value;
    }

    internal void LoadFromFile(string fileName)
    {
      // The path is kept even when the file is absent, so a later save creates it; existing values
      // are then left untouched.
      this.filePath = fileName;
      if (!File.Exists(fileName))
        return;
      this.values.Clear();
      foreach (KeyValuePair<string, string> keyValuePair in RegistrationInfo.ParseSettingsFile(fileName))
      {
        // Keys match option names case-insensitively; keys that match no option are dropped.
        if (Enum.TryParse<RegistrationInfo.Options>(keyValuePair.Key, true, out RegistrationInfo.Options option))
          this.values[option] = keyValuePair.Value;
      }
    }

    internal void SaveToFile()
    {
      StringBuilder stringBuilder = new StringBuilder();
      // Only options that are set are written, in enum declaration order, in the quoted form
      // ParseSettingsFile reads back.
      foreach (RegistrationInfo.Options option in Enum.GetValues(typeof (RegistrationInfo.Options)))
      {
        string value;
        if (this.values.TryGetValue(option, out value))
          stringBuilder.AppendFormat("\"{0}\"=\"{1}\"", option.ToString(), value).AppendLine();
      }
      // Written as UTF-8 without a byte order mark.
      File.WriteAllText(this.filePath, stringBuilder.ToString(), new UTF8Encoding(false));
    }

    internal static IDictionary<string, string> ParseSettingsFile(string fileName)
    {
      // Later lines with the same key, in any casing, overwrite earlier ones.
      IDictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (!File.Exists(fileName))
        return dictionary;
      string[] lines;
      try
      {
        lines = File.ReadAllLines(fileName);
      }
      catch (Exception)
      {
        // An unreadable file is treated as empty.
        return dictionary;
      }
      foreach (string line in lines)
      {
        // Splitting only at the first '=' lets values contain '='; a line such as =x yields one
        // part and is skipped.
        string[] parts = line.Split('=', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2 && parts[0].StartsWith("\"", StringComparison.Ordinal) && parts[1].StartsWith("\"", StringComparison.Ordinal))
        {
          // Drops the first and last character of each part, so "Email" becomes Email.
          parts[0] = parts[0].Substring(1, parts[0].Length - 2);
          parts[1] = parts[1].Substring(1, parts[1].Length - 2);
          dictionary[parts[0]] = parts[1];
        }
      }
      return dictionary;
    }

    internal bool IsVersionValid(string s)
    {
      if (string.IsNullOrEmpty(s))
        return false;
      // "3.2.1" gives major part "3"; with no dot, or a leading dot, the whole string is parsed,
      // so ".5" fails.
      int length = s.IndexOf('.');
      string majorPart = length <= 0 ? s : s.Substring(0, length);
      int majorVersion;
      return int.TryParse(majorPart, NumberStyles.Integer, (IFormatProvider) CultureInfo.InvariantCulture, out majorVersion) && this.IsLicenseValid(majorVersion);
    }

    internal bool IsLicenseValid(int version)
    {
      string productCodeOption = this[RegistrationInfo.Options.ProductCode];
      string registrationCodeOption = this[RegistrationInfo.Options.RegistrationCode];
      string activationCodeOption = this[RegistrationInfo.Options.ActivationCode];
      // Cheap emptiness checks run first, and VerifyKey receives DisplayName, so the name and
      // company are part of key verification.
      return !string.IsNullOrEmpty(productCodeOption) && !string.IsNullOrEmpty(registrationCodeOption) && !string.IsNullOrEmpty(activationCodeOption) && LicenseChecker.ValidateLicense(registrationCodeOption, activationCodeOption, version) && KeyCodec.VerifyKey(productCodeOption, registrationCodeOption, this.DisplayName);
    }

    internal byte GetLicenseType(int version)
    {
      if (!this.IsLicenseValid(version))
        return 0;
      // Returns 0 for an invalid license, otherwise the product code's group code.
      return new ProductKey(this[RegistrationInfo.Options.ProductCode]).GroupCode;
    }

    internal static DateTime ParseActivationDate(string s)
    {
      // DateTime.MaxValue stands for no usable date: empty input, no dot, an unexpected shape or
      // an unparsable date.
      if (string.IsNullOrEmpty(s))
        return DateTime.MaxValue;
      string[] strArray = s.Split('.');
      if (strArray.Length == 1)
        return DateTime.MaxValue;
      string datePart;
      // Three parts use the middle one; any other count uses the first part, but only when it is
      // eight characters long.
      if (strArray.Length == 3)
        datePart = strArray[1];
      else if (strArray[0].Length == 8)
        datePart = strArray[0];
      else
        return DateTime.MaxValue;
      return !DateTime.TryParseExact(datePart, "yyyyMMdd", (IFormatProvider) CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ? DateTime.MaxValue : result;
    }

    /// <summary>
    /// Member names are the keys in the settings file and their order is the save order, so
    /// renaming one stops existing files from loading that field.
    /// </summary>
    internal enum Options
    {
      FirstName,
      LastName,
      Email,
      Company,
      Country,
      ContactConsent,
      ComputerId,
      ProductCode,
      RegistrationCode,
      ActivationCode,
      AutoActivation,
      ActivationDate,
      ActivationResult,
    }
}
