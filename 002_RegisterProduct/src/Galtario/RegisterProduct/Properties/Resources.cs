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
        if (Galtario.RegisterProduct.Properties.Resources.resourceMan == null)
          Galtario.RegisterProduct.Properties.Resources.resourceMan = new ResourceManager("Galtario.RegisterProduct.Properties.Resources", typeof (Galtario.RegisterProduct.Properties.Resources).Assembly);
        return Galtario.RegisterProduct.Properties.Resources.resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
      get => Galtario.RegisterProduct.Properties.Resources.resourceCulture;
      set => Galtario.RegisterProduct.Properties.Resources.resourceCulture = value;
    }

    internal static string AvailableProducts => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (AvailableProducts), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string Help => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (Help), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelCompany => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelCompany), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelContactConsent => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelContactConsent), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelCountry => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelCountry), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelDataConsent => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelDataConsent), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelEmail => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelEmail), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelFirstName => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelFirstName), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelLastName => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelLastName), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelLeaveEmptyToActivateTrial => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelLeaveEmptyToActivateTrial), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string LabelProductCode => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (LabelProductCode), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string NoProductsFound => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (NoProductsFound), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string NotRegistered => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (NotRegistered), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string PressAnyKeyToQuit => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (PressAnyKeyToQuit), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string SelectProduct => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (SelectProduct), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string Title => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (Title), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string UnknownOption => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (UnknownOption), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string UnknownOptions => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (UnknownOptions), Galtario.RegisterProduct.Properties.Resources.resourceCulture);

    internal static string UnknownProduct => Galtario.RegisterProduct.Properties.Resources.ResourceManager.GetString(nameof (UnknownProduct), Galtario.RegisterProduct.Properties.Resources.resourceCulture);
  }
}
