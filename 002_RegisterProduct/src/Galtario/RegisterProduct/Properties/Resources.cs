using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Galtario.RegisterProduct.Properties {
  [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
  [DebuggerNonUserCode]
  [CompilerGenerated]
  internal class Resources {
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal Resources()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager {
      get {
        if (resourceMan == null)
          resourceMan = new ResourceManager("Galtario.RegisterProduct.Properties.Resources", typeof (Resources).Assembly);
        return resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
      get => resourceCulture;
      set => resourceCulture = value;
    }

    internal static string AvailableProducts => ResourceManager.GetString(nameof (AvailableProducts), resourceCulture);

    internal static string Help => ResourceManager.GetString(nameof (Help), resourceCulture);

    internal static string LabelCompany => ResourceManager.GetString(nameof (LabelCompany), resourceCulture);

    internal static string LabelContactConsent => ResourceManager.GetString(nameof (LabelContactConsent), resourceCulture);

    internal static string LabelCountry => ResourceManager.GetString(nameof (LabelCountry), resourceCulture);

    internal static string LabelDataConsent => ResourceManager.GetString(nameof (LabelDataConsent), resourceCulture);

    internal static string LabelEmail => ResourceManager.GetString(nameof (LabelEmail), resourceCulture);

    internal static string LabelFirstName => ResourceManager.GetString(nameof (LabelFirstName), resourceCulture);

    internal static string LabelLastName => ResourceManager.GetString(nameof (LabelLastName), resourceCulture);

    internal static string LabelLeaveEmptyToActivateTrial => ResourceManager.GetString(nameof (LabelLeaveEmptyToActivateTrial), resourceCulture);

    internal static string LabelProductCode => ResourceManager.GetString(nameof (LabelProductCode), resourceCulture);

    internal static string NoProductsFound => ResourceManager.GetString(nameof (NoProductsFound), resourceCulture);

    internal static string NotRegistered => ResourceManager.GetString(nameof (NotRegistered), resourceCulture);

    internal static string PressAnyKeyToQuit => ResourceManager.GetString(nameof (PressAnyKeyToQuit), resourceCulture);

    internal static string SelectProduct => ResourceManager.GetString(nameof (SelectProduct), resourceCulture);

    internal static string Title => ResourceManager.GetString(nameof (Title), resourceCulture);

    internal static string UnknownOption => ResourceManager.GetString(nameof (UnknownOption), resourceCulture);

    internal static string UnknownOptions => ResourceManager.GetString(nameof (UnknownOptions), resourceCulture);

    internal static string UnknownProduct => ResourceManager.GetString(nameof (UnknownProduct), resourceCulture);
  }
}
