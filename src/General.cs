/*
 * Wraps a JSON account service over HTTP for a point-of-sale client. Login posts the user's
 * credentials, stores the returned bearer token and fills Companies with each company and its
 * fiscal years. Products, Customers and InvoiceSetup are fetched on first read and kept in static
 * fields until a setter replaces them, while invoices are fetched on every call. All requests go
 * through three helpers that prefix ApiUrl and add the token and the company and fiscal-year
 * headers from shared static fields, so Login, and setting CompanyId and FiscalYearId, must happen
 * before data calls. Encrypt and Decrypt protect strings with DPAPI for the current Windows user.
 */
using DaltaLix.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace DaltaLix.lib
{
    public static class General
    {
        /// <summary>
        /// Lazy caches: null means not loaded yet, and the matching property fetches on its next
        /// read.
        /// </summary>
        private static List<Product> products;
        private static List<Customer> customers;
        private static InvoiceSetup invoiceSetup;

        /// <summary>
        /// Set by Login and sent as the Bearer value by every helper call whose requiredToken is
        /// true.
        /// </summary>
        public static string Token;
        /// <summary>
        /// CompanyId and FiscalYearId are set by callers, and each is sent as a custom header only
        /// when it is non-empty.
        /// </summary>
        public static string CompanyId;
        public static string FiscalYearId;
        /// <summary>
        /// Endpoint paths such as API/Products are joined to this value by plain string
        /// concatenation, so a configured value must end with a slash.
        /// </summary>
        public static string ApiUrl = System.Configuration.ConfigurationManager.AppSettings["ApiUrl"] ?? "https://accounts.example/Account/";
        public static void Login(string UserName, string Password)
        {
            try
            {
                // The anonymous object serializes as {"UserName":...,"Password":...}. It is posted
                // with requiredToken false, so no Authorization header is sent before a token
                // exists.
                var data = JsonConvert.SerializeObject(new { UserName, Password });

                // A failed request throws before Token is set; any exception here is passed on to
                // the caller, and Companies may be left cleared or partly filled.
                var response = HttpAPIPost("APIAuth/Login", data, false);
                dynamic result = JsonConvert.DeserializeObject<dynamic>(response);
                // The token is stored before the company list is rebuilt, so a failure while
                // parsing companies still leaves the new token in place.
                Token = result.token;
                // Clearing first makes a repeated login replace the list rather than append to it.
                Companies.Clear();
                foreach (var itm in result.companies)
                {
                    List<FiscalYear> fis = new List<FiscalYear>();
                    // Each company entry must carry a FiscalYear array. The explicit casts convert
                    // JSON values at runtime, so a missing or mismatched field throws out of
                    // Login.
                    foreach (var fs in itm.FiscalYear)
                    {
                        fis.Add(new FiscalYear()
                        {
                            Id = (int)fs.Id,
                            FiscalYear1 = (string)fs.FiscalYear1,
                            StartDate = (DateTime)fs.StartDate,
                            StartCustomDate = (string)fs.StartCustomDate,
                            EndDate = (DateTime)fs.EndDate,
                            EndCustomDate = (string)fs.EndCustomDate,
                        });
                    }
                    General.Companies.Add(new Company()
                    {
                        Id = itm.Id,
                        Name = itm.Name,
                        Address = itm.Address,
                        Phone = itm.Phone,
                        Email = itm.Email,
                        TaxNumber = itm.TaxNumber,
                        FiscalYears = fis
                    });
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public static InvoiceSetup InvoiceSetup
        {
            get
            {
                // The fetch runs only while the cache is null. If the server returns a null data
                // member, the request is repeated on the next read.
                if (invoiceSetup == null)
                {
                    string response = HttpAPIRequest("API/InvoiceSetup");
                    // GET responses are parsed with JavaScriptSerializer and POST responses with
                    // Json.NET. Both expect an ApiResponse wrapper whose data member holds the
                    // payload.
                    var jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var response1 = jsSerializer.Deserialize<ApiResponse<InvoiceSetup>>(response);
                    invoiceSetup = response1.data;
                }
                return invoiceSetup;
            }
        }
        public static List<Customer> Customers
        {
            get
            {
                if (customers == null)
                {
                    string response = HttpAPIRequest("API/Customers");
                    var jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var response1 = jsSerializer.Deserialize<ApiResponse<List<Customer>>>(response);
                    customers = response1.data;
                }
                return customers;
            }
            // Assigning null forces a fresh fetch on the next read.
            set
            {
                customers = value;
            }
        }
        /// <summary>
        /// Posts one customer and returns the list in the response's data member. The cached
        /// Customers list is left unchanged unless the caller assigns the result to it.
        /// </summary>
        public static List<Customer> CustomerUpdate(Customer Customer)
        {
            var data = JsonConvert.SerializeObject(Customer);

            var response = HttpAPIPost("API/CustomerUpdate", data);

            ApiResponse<List<Customer>> apiResponse = JsonConvert.DeserializeObject<ApiResponse<List<Customer>>>(response);
            return apiResponse.data;
        }
        public static List<Product> Products
        {
            get
            {
                if (products == null)
                {
                    string response = HttpAPIRequest("API/Products");
                    var jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var response1 = jsSerializer.Deserialize<ApiResponse<List<Product>>>(response);
                    products = response1.data;
                }
                return products;
            }
            set
            {
                products = value;
            }
        }
        /// <summary>
        /// The default empty name selects every product, and any other name selects only exact
        /// matches. Each image is stored as &lt;Id&gt;.jpg under a folder in the user's
        /// application-data directory. The helper's return value is ignored, so a failed download
        /// leaves no file and raises no error.
        /// </summary>
        public static void ProductImage(string productname = "")
        {
            foreach (var itm in Products.Where(x => x.Name == productname || string.IsNullOrEmpty(productname)))
            {
                HttpAPIDownloadFile("API/ProductPhoto/" + itm.Id.ToString(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeroPOS", "ProductImages", itm.Id.ToString() + ".jpg"));
            }
        }
        public static List<Product> ProductUpdate(Product Product)
        {
            var data = JsonConvert.SerializeObject(Product);

            var response = HttpAPIPost("API/ProductUpdate", data);

            ApiResponse<List<Product>> apiResponse = JsonConvert.DeserializeObject<ApiResponse<List<Product>>>(response);
            return apiResponse.data;
        }
        /// <summary>
        /// Not cached: every call makes a new request.
        /// </summary>
        public static List<Invoice> Invoices()
        {
            string response = HttpAPIRequest("API/Invoices");
            var jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var response1 = jsSerializer.Deserialize<ApiResponse<List<Invoice>>>(response);
            return response1.data;
        }
        /// <summary>
        /// An id of zero or below returns null without contacting the server.
        /// </summary>
        public static Invoice Invoice(int id)
        {
            if (id > 0)
            {
                string response = HttpAPIRequest("API/Invoice/" + id.ToString());
                var jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var response1 = jsSerializer.Deserialize<ApiResponse<Invoice>>(response);
                return response1.data;
            }
            else
            { return null; }
        }
        /// <summary>
        /// Sets ClientApp on the caller's own object before serializing it, then returns the
        /// integer in the response's data member.
        /// </summary>
        public static int SaveInvoice(Invoice Invoice)
        {
            Invoice.ClientApp = "POS";

            var data = JsonConvert.SerializeObject(Invoice);

            var response = HttpAPIPost("API/SaveInvoice", data);

            ApiResponse<int> response1 = JsonConvert.DeserializeObject<ApiResponse<int>>(response);
            return response1.data;
        }
        /// <summary>
        /// Each call creates its own HttpClient with a 30-second timeout. Blocking on Result makes
        /// the call synchronous. EnsureSuccessStatusCode turns any non-2xx status into an
        /// exception.
        /// </summary>
        private static string HttpAPIRequest(string url, bool requiredToken = true)
        {
            url = ApiUrl + url;
            try
            {
                using (var HttpApiClient = new HttpClient())
                {
                    HttpApiClient.Timeout = TimeSpan.FromSeconds(30);
                    if (requiredToken) HttpApiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                    if (!String.IsNullOrEmpty(CompanyId)) HttpApiClient.DefaultRequestHeaders.Add("X-Company-Id", CompanyId);
                    if (!String.IsNullOrEmpty(FiscalYearId)) HttpApiClient.DefaultRequestHeaders.Add("X-FiscalYear-Id", FiscalYearId);

                    // Because Result is used, a failure in the task reaches the caller wrapped in
                    // an AggregateException.
                    var response = HttpApiClient.GetAsync(url).Result;
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                // Every network, HTTP-status or timeout failure is passed on to the caller with its
                // cause, rather than read as an empty body.
                throw;
            }
        }
        /// <summary>
        /// Same steps as HttpAPIRequest, except that the JSON string is sent as a UTF-8
        /// application/json body in a POST.
        /// </summary>
        private static string HttpAPIPost(string url, string json, bool requiredToken = true)
        {
            url = ApiUrl + url;
            try
            {
                using (var HttpApiClient = new HttpClient())
                {

                    HttpApiClient.Timeout = TimeSpan.FromSeconds(30);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    if (requiredToken) HttpApiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                    if (!String.IsNullOrEmpty(CompanyId)) HttpApiClient.DefaultRequestHeaders.Add("X-Company-Id", CompanyId);
                    if (!String.IsNullOrEmpty(FiscalYearId)) HttpApiClient.DefaultRequestHeaders.Add("X-FiscalYear-Id", FiscalYearId);

                    var response = HttpApiClient.PostAsync(url, content).Result;
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns the local path when the file already exists or has just been written, and an
        /// empty string on any failure. For example, an HTTP 404 or a timeout both yield "" and no
        /// exception.
        /// </summary>
        private static string HttpAPIDownloadFile(string url, string localFilePath, bool requiredToken = true)
        {
            url = ApiUrl + url;

            try
            {
                // A saved file is reused without any request, so an image already on disk is never
                // downloaded again.
                if (File.Exists(localFilePath))
                    return localFilePath;

                using (var HttpApiClient = new HttpClient())
                {
                    HttpApiClient.Timeout = TimeSpan.FromSeconds(30);

                    if (requiredToken)
                        HttpApiClient.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", Token);

                    if (!string.IsNullOrEmpty(CompanyId))
                        HttpApiClient.DefaultRequestHeaders.Add("X-Company-Id", CompanyId);

                    if (!string.IsNullOrEmpty(FiscalYearId))
                        HttpApiClient.DefaultRequestHeaders.Add("X-FiscalYear-Id", FiscalYearId);

                    var response = HttpApiClient.GetAsync(url).Result;

                    if (!response.IsSuccessStatusCode)
                        return "";

                    if (response.Content == null)
                        return "";

                    // A Content-Length of zero stops early. When that header is absent, the
                    // byte-length check below catches an empty body instead.
                    if (response.Content.Headers.ContentLength.HasValue &&
                        response.Content.Headers.ContentLength.Value == 0)
                        return "";

                    byte[] fileBytes = response.Content.ReadAsByteArrayAsync().Result;

                    if (fileBytes == null || fileBytes.Length == 0)
                        return "";

                    // Creates any missing folders on the path, because WriteAllBytes does not
                    // create them.
                    Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));
                    File.WriteAllBytes(localFilePath, fileBytes);

                    return localFilePath;
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Filled and replaced by Login, and empty before the first successful login.
        /// </summary>
        public static List<Company> Companies = new List<Company>();
        /// <summary>
        /// A null or empty input returns "" without encryption. DPAPI with CurrentUser scope and no
        /// extra entropy means only the same Windows user can reverse the result. The output is
        /// Base64 so it can be stored as text.
        /// </summary>
        public static String Encrypt(String value)
        {
            if (String.IsNullOrEmpty(value)) return "";
            var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }
        /// <summary>
        /// Reverses Encrypt, and null or empty input gives "". Invalid Base64 throws
        /// FormatException, and data protected under another user throws CryptographicException.
        /// </summary>
        public static String Decrypt(String value)
        {
            if (String.IsNullOrEmpty(value)) return "";
            var unprotectedBytes = ProtectedData.Unprotect(
                        Convert.FromBase64String(value),
                        null,
                        DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotectedBytes);
        }
    }
}
