/*
 * Registers one of two products from the console and reports its license state. Run picks the
 * product from an argument, from a menu of products found next to the tool, or automatically when
 * only one is found. It then loads that product's saved registration data into the inherited
 * indexer, and either prints the license status, prompts for details, or submits the stored
 * details directly. SubmitRegistration composes a registration code, posts all fields as a form
 * and stores the server's answer. It sets the process exit code to the HTTP or network status of
 * the post.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Net;
using System.Reflection;
using Galtario.RegisterProduct.Properties;

namespace Galtario.RegisterProduct
{
    /// <summary>
    /// Registration fields are read and written through the RegistrationInfo indexer keyed by
    /// RegistrationInfo.Options, so every prompt and submit step shares one set of values for the
    /// current product.
    /// </summary>
    internal class ProductRegistrar : RegistrationInfo
    {
        /// <summary>
        /// The lowercased member names build the file names the tool relies on, for example
        /// "odatadb.dll", "odatadb.exe" and "odatadb.reg.txt".
        /// </summary>
        internal enum Products
        {
            ODataDB,
            DBGate
        }

        private Products currentProduct;

        internal Products CurrentProduct
        {
            get { return this.currentProduct; }
            set { this.currentProduct = value; }
        }

        /// <summary>
        /// For DBGate this yields "dbgate.reg.txt", a relative path resolved against the working
        /// directory.
        /// </summary>
        internal string GetRegFileName()
        {
            return $"{CurrentProduct.ToString().ToLowerInvariant()}.reg.txt";
        }

        /// <summary>
        /// The returned code is used when the user leaves the product code empty and no code is
        /// stored yet. The prompt also treats it as "no code entered" when deciding which hint to
        /// show.
        /// </summary>
        internal string GetDefaultProductCode()
        {
            switch (CurrentProduct)
            {
                case Products.ODataDB:
                    return "B93RM-YDKB8-TQQ4G-T2C";
                case Products.DBGate:
                    return "BC3QY-9T7RK-BX8JC-J32";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Prefers the real version of the product's executable, for example "3.1" from an assembly
        /// version 3.1.2.0. Only when that cannot be read does it fall back to a fixed version per
        /// product.
        /// </summary>
        internal string GetProductVersion()
        {
            string version = GetAssemblyVersion($"{CurrentProduct.ToString().ToLowerInvariant()}.exe");
            if (!string.IsNullOrEmpty(version))
                return version;
            switch (CurrentProduct)
            {
                case Products.ODataDB:
                    return "3.0";
                case Products.DBGate:
                    return "1.0";
            }
            return null;
        }

        /// <summary>
        /// Loads the assembly and keeps only major and minor. A missing file, an empty name or any
        /// load failure all produce null, so callers cannot tell these cases apart.
        /// </summary>
        internal static string GetAssemblyVersion(string fileName)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    return Assembly.LoadFrom(fileName).GetName().Version.ToString(2);
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Builds an application/x-www-form-urlencoded body for PostForm. Each value is
        /// percent-escaped, and a null field becomes an empty value because interpolating null
        /// gives no text. The language field carries the current culture name, such as "en-US".
        /// </summary>
        internal string BuildPostData(string version)
        {
            string culture = CultureInfo.CurrentCulture.Name;
            return $"version={EscapeValue(version)}&code={EscapeValue(RegistrationInfo.Options.RegistrationCode)}&firstname={EscapeValue(RegistrationInfo.Options.FirstName)}&lastname={EscapeValue(RegistrationInfo.Options.LastName)}&email={EscapeValue(RegistrationInfo.Options.Email)}&company={EscapeValue(RegistrationInfo.Options.Company)}&country={EscapeValue(RegistrationInfo.Options.Country)}&computerid={EscapeValue(RegistrationInfo.Options.ComputerId)}&contactconsent={EscapeValue(RegistrationInfo.Options.ContactConsent)}&language={EscapeValue(culture)}";
        }

        private string EscapeValue(RegistrationInfo.Options option)
        {
            return EscapeValue(this[option]);
        }

        private string EscapeValue(string s)
        {
            if (s == null)
                return s;
            return Uri.EscapeDataString(s);
        }

        /// <summary>
        /// Blocks until y or n is pressed in either case, echoing the choice in upper case. Any
        /// other key beeps and is ignored, and keys are read without echo.
        /// </summary>
        internal static bool ConfirmYesNo(string prompt)
        {
            Console.Write(prompt);
            do
            {
                ConsoleKeyInfo input = Console.ReadKey(true);
                if (input.KeyChar == 'y' || input.KeyChar == 'Y')
                {
                    Console.WriteLine('Y');
                    return true;
                }
                if (input.KeyChar == 'n' || input.KeyChar == 'N')
                {
                    Console.WriteLine('N');
                    return false;
                }
                Console.Beep();
            }
            while (true);
        }

        /// <summary>
        /// A blank or whitespace line returns a non-empty default. With no default it asks again
        /// when required, otherwise it returns the default unchanged, which may be null. Typed text
        /// is returned trimmed.
        /// </summary>
        internal static string PromptText(string label, string defaultValue, bool required)
        {
            Console.Write($"{label}{(defaultValue == null ? ": " : $" [{defaultValue}]: ")}");
            do
            {
                string line = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                {
                    if (!string.IsNullOrEmpty(defaultValue))
                        return defaultValue;
                    if (required)
                        Console.Write($"{label} [required]: ");
                    else
                        return defaultValue;
                }
                else
                    return line.Trim();
            }
            while (true);
        }

        /// <summary>
        /// The prompt is a format string that receives max as its argument. Digits are accepted one
        /// at a time and the value is returned as soon as no further digit could stay within max.
        /// With max 12, typing 1 waits (10 is not above 12), then 2 returns 12 at once, while 3
        /// would beep because 13 exceeds 12. With max below 10 the first valid digit returns
        /// immediately.
        /// </summary>
        internal static int PromptInt(string prompt, int max)
        {
            Console.Write(prompt, max);
            string input = string.Empty;
            int value = 0;
            do
            {
                ConsoleKeyInfo key = Console.ReadKey(true);
                // Enter is only accepted once at least one digit has been typed, so the method
                // never returns a value the user did not enter.
                if (key.Key == ConsoleKey.Enter)
                {
                    if (!string.IsNullOrEmpty(input))
                    {
                        Console.WriteLine();
                        return value;
                    }
                    Console.Beep();
                }
                else if (key.Key == ConsoleKey.Backspace)
                {
                    if (!string.IsNullOrEmpty(input))
                    {
                        ErasePreviousChar();
                        input = input.Substring(0, input.Length - 1);
                        // After a backspace the value is re-parsed from the remaining digits, so
                        // value always matches what is on screen.
                        value = string.IsNullOrEmpty(input) ? 0 : int.Parse(input, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    }
                }
                else if (int.TryParse(input + key.KeyChar.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int next))
                {
                    // A leading zero is rejected, which keeps menu choices starting at 1.
                    if (next < 0 || next > max || (next == 0 && string.IsNullOrEmpty(input)))
                        Console.Beep();
                    else if (max < 10 || next * 10 > max)
                    {
                        Console.WriteLine(key.KeyChar);
                        return next;
                    }
                    else
                    {
                        Console.Write(key.KeyChar);
                        input += key.KeyChar.ToString();
                        value = next;
                    }
                }
                else
                    Console.Beep();
            }
            while (true);
        }

        /// <summary>
        /// Steps the cursor back one column, blanks that cell and leaves the cursor there, undoing
        /// the last echoed digit.
        /// </summary>
        private static void ErasePreviousChar()
        {
            int cursorLeft = Console.CursorLeft;
            Console.SetCursorPosition(cursorLeft - 1, Console.CursorTop);
            Console.Write(" ");
            Console.SetCursorPosition(cursorLeft - 1, Console.CursorTop);
        }

        /// <summary>
        /// A product counts as installed when its lowercased name plus ".dll" exists in the working
        /// directory. The list keeps the order of allProducts.
        /// </summary>
        internal static IList<Products> GetInstalledProducts()
        {
            int index;
            List<Products> list = new List<Products>();
            Products[] allProducts = {Products.ODataDB, Products.DBGate};
            for (index = 0; index < allProducts.Length; index++)
            {
                Products product = allProducts[index];
                if (File.Exists($"{product.ToString().ToLowerInvariant()}.dll"))
                {
                    list.Add(product);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns a zero-based index. It gives -1 for an empty list and 0 for a single entry
        /// without prompting. Otherwise it shows a numbered menu starting at 1 and subtracts one
        /// from the choice.
        /// </summary>
        internal static int SelectProduct(IList<Products> products)
        {
            if (products.Count == 0)
                return -1;
            if (products.Count == 1)
                return 0;
            Console.WriteLine(Resources.AvailableProducts);
            int index = 0;
            foreach (Products product in products)
            {
                index++;
                Console.WriteLine($"{index}. {product.ToString()}");
            }
            index = PromptInt(Resources.SelectProduct, products.Count);
            Console.WriteLine();
            return index-1;
        }

        /// <summary>
        /// The hint shows the stored code only when one exists and differs from the default.
        /// Otherwise it invites leaving the field empty for a trial. Entering nothing keeps a
        /// stored code, or falls back to the default code when none is stored. Declining data
        /// consent returns false before anything is submitted.
        /// </summary>
        internal bool PromptRegistrationDetails()
        {
            string productCode = GetDefaultProductCode();
            string key = PromptText(
                $"{Resources.LabelProductCode} [{(string.IsNullOrEmpty(this[RegistrationInfo.Options.ProductCode]) || this[RegistrationInfo.Options.ProductCode] == productCode ? Resources.LabelLeaveEmptyToActivateTrial : this[RegistrationInfo.Options.ProductCode])}]", null, false);
            if (!string.IsNullOrEmpty(key))
            {
                this[RegistrationInfo.Options.ProductCode] = key;
            }
            else
            {
                if (string.IsNullOrEmpty(this[RegistrationInfo.Options.ProductCode]))
                {
                    this[RegistrationInfo.Options.ProductCode] = productCode;
                }
            }
            this[RegistrationInfo.Options.Company] = PromptText(Resources.LabelCompany, this[RegistrationInfo.Options.Company], false);
            this[RegistrationInfo.Options.Country] = PromptText(Resources.LabelCountry, this[RegistrationInfo.Options.Country], false);
            this[RegistrationInfo.Options.FirstName] = PromptText(Resources.LabelFirstName, this[RegistrationInfo.Options.FirstName], false);
            this[RegistrationInfo.Options.LastName] = PromptText(Resources.LabelLastName, this[RegistrationInfo.Options.LastName], false);
            this[RegistrationInfo.Options.Email] = PromptText(Resources.LabelEmail, this[RegistrationInfo.Options.Email], false);
            if (!ConfirmYesNo(Resources.LabelDataConsent))
                return false;
            // Contact consent is sent as "1" or "0".
            if (ConfirmYesNo(Resources.LabelContactConsent))
                this[RegistrationInfo.Options.ContactConsent] = "1";
            else
                this[RegistrationInfo.Options.ContactConsent] = "0";
            return SubmitRegistration();
        }

        /// <summary>
        /// Can be called without prompting when stored details are complete, so it fills contact
        /// consent and computer id itself if they are missing.
        /// </summary>
        internal bool SubmitRegistration()
        {
            // The registration code depends on the product code and the text "first last company".
            // Changing any of these fields changes the composed code.
            string userInfo = this[RegistrationInfo.Options.FirstName] + " " + this[RegistrationInfo.Options.LastName] + " " + this[RegistrationInfo.Options.Company];
            this[RegistrationInfo.Options.RegistrationCode] = KeyCodec.ComposeKey(this[RegistrationInfo.Options.ProductCode], userInfo);
            if (string.IsNullOrEmpty(this[RegistrationInfo.Options.ContactConsent]))
            {
                this[RegistrationInfo.Options.ContactConsent] = "0";
            }
            if (string.IsNullOrEmpty(this[RegistrationInfo.Options.ComputerId]))
            {
                Random rnd = new Random();
                // Random.Next with an exclusive upper bound gives an id from 1 to 65534. It is
                // kept and saved, so later submissions reuse it.
                this[RegistrationInfo.Options.ComputerId] = rnd.Next(1, ushort.MaxValue).ToString("G", CultureInfo.InvariantCulture);
            }
            this[RegistrationInfo.Options.ActivationDate] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);

            // The REGISTRATION_URL environment variable overrides the built-in endpoint.
            string url = Environment.GetEnvironmentVariable("REGISTRATION_URL") ?? "https://www.registration.example/reg/reg3.php";
            string version = GetProductVersion();
            string data = BuildPostData(version);
            // Saving before the post keeps the entered details on disk even if the request fails,
            // but only while no activation code has been stored yet.
            if (!HasActivationCode()) SaveToFile();
            int status = PostForm(url, data, out string responseString);
            // The exit code becomes 200 on success, otherwise the HTTP status or, for network
            // failures, the numeric WebExceptionStatus.
            Environment.ExitCode = status;

            if (status != 200)
            {
                // On failure the server's body or the error message is kept as the activation
                // result, and the file is not saved again here.
                this[RegistrationInfo.Options.ActivationResult] = responseString;
                Console.WriteLine("{0}", responseString);
                return false;
            }

            // On success the response body itself is the activation code, and the file is saved
            // again to record it.
            this[RegistrationInfo.Options.ActivationCode] = responseString;
            this[RegistrationInfo.Options.ActivationResult] = "Ok";
            Console.WriteLine("Ok");
            SaveToFile();
            return true;
        }

        /// <summary>
        /// Returns the HTTP status code and sets response to the body, or to the status description
        /// when the body length is zero. An unknown length of -1 still reads the body.
        /// </summary>
        internal static int PostForm(string url, string postData, out string response)
        {
            int status;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                byte[] bytedata = new UTF8Encoding().GetBytes(postData);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytedata.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytedata, 0, bytedata.Length);
                }

                HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
                response = webResponse.StatusDescription ?? webResponse.StatusCode.ToString();
                if (webResponse.ContentLength != 0)
                {
                    using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        response = reader.ReadToEnd();
                    }
                }
                status = (int)webResponse.StatusCode;
            }
            catch (WebException ex)
            {
                // HTTP error statuses arrive as a WebException that carries the response, so its
                // body is still returned. Failures without a response return the exception message
                // instead.
                if (ex.Response != null && ex.Response.ContentLength != 0)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        response = reader.ReadToEnd();
                    }
                }
                else
                {
                    response = ex.Message;
                }
                status = (int)ex.Status;
            }
            return status;
        }

        /// <summary>
        /// Prints product, version and a license description. An invalid version prints the
        /// not-registered text. Otherwise the group code decoded from the product code picks the
        /// wording.
        /// </summary>
        internal void PrintLicenseStatus()
        {
            string expirationtext = null;
            string version = GetProductVersion();
            if (!IsVersionValid(version))
            {
                expirationtext = Resources.NotRegistered;
            }
            else
            {
                byte groupCode = new ProductKey(this[RegistrationInfo.Options.ProductCode]).GroupCode;
                if (groupCode == 169)
                {
                    // For this group the user count is parsed from the stored activation code.
                    int users = LicenseChecker.ParseUserCount(this[RegistrationInfo.Options.ActivationCode]);
                    expirationtext = String.Format(CultureInfo.InvariantCulture, "Enterprise, {0} users", users);
                }
                else if (groupCode == 172)
                {
                    expirationtext = "200 Users";
                }
                else
                {
                    // Other group codes start with no text, so only an expiry part may follow.
                    // ParseActivationDate returning DateTime.MaxValue means no expiry is shown.
                    if (groupCode == 174)
                        expirationtext = "Unlimited";
                    else if (groupCode == 176)
                        expirationtext = "Enterprise";
                    DateTime expiration = RegistrationInfo.ParseActivationDate(this[RegistrationInfo.Options.ActivationCode]);
                    if (expiration < DateTime.MaxValue)
                    {
                        expirationtext = expirationtext + ", expires on " + expiration.ToLongDateString();
                    }
                }
            }
            Console.WriteLine("{0} {1} {2}", this.CurrentProduct.ToString(), version, expirationtext);
        }

        /// <summary>
        /// Exit code 3 means the named product is unknown or no product was found.
        /// </summary>
        internal static void Run(string productName, bool showInfo, bool interactive)
        {
            ProductRegistrar registrar = new ProductRegistrar();

            if (!string.IsNullOrEmpty(productName))
            {
                Products product;
                // Parsing ignores case, so "dbgate" selects DBGate.
                if (Enum.TryParse(productName, true, out product))
                {
                    registrar.CurrentProduct = product;
                }
                else
                {
                    Console.WriteLine(Resources.UnknownProduct, productName);
                    Environment.ExitCode = 3;
                    return;
                }
            }
            else
            {
                IList<Products> products = GetInstalledProducts();
                if (products.Count == 0)
                {
                    Console.WriteLine(Resources.NoProductsFound);
                    Environment.ExitCode = 3;
                    return;
                }
                if (products.Count == 1)
                {
                    registrar.CurrentProduct = products[0];
                }
                else
                {
                    int selectedIndex = SelectProduct(products);
                    if (selectedIndex < 0)
                        return;
                    registrar.CurrentProduct = products[selectedIndex];
                }
            }

            // Stored values are loaded before any prompt, so they appear as defaults in
            // PromptText.
            registrar.LoadFromFile(registrar.GetRegFileName());

            if (showInfo)
            {
                registrar.PrintLicenseStatus();
                return;
            }

            // Interactive mode always prompts, even when stored details are complete. Otherwise
            // prompting happens only when the stored details are incomplete.
            if (interactive || !registrar.IsRegistrationComplete())
                registrar.PromptRegistrationDetails();
            else
                registrar.SubmitRegistration();
        }
    }
}
