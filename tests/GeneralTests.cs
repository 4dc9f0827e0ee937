/*
 * Tests General against a Python stub server that is started once for the whole test class on a
 * free loopback port. StubServer launches the script and points General.ApiUrl at it. xUnit builds
 * a new GeneralTests for each test, and its constructor signs in, selects the first company and
 * year, and clears the cached customer and product lists. General is static and the stub keeps its
 * data between tests, so changes one test makes, such as an added customer, stay visible to the
 * rest.
 */
using DaltaLix.lib;
using DaltaLix.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DaltaLix.Tests
{
    /// <summary>
    /// Starts stubs/server.py on a free port, points General at it and stops it at the end.
    /// </summary>
    public class StubServer : IDisposable
    {
        private readonly Process server;

        public StubServer()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so the script
            // can bind to that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Climbs four directories from the build output to reach the stubs folder.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "server.py");
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.GetFullPath(script) + "\" " + port) { UseShellExecute = false });
            // Polls every 100 ms until the script accepts a connection; the filter stops catching
            // at attempt 100, so after about ten seconds the SocketException escapes and the
            // fixture fails.
            for (int attempt = 0; ; attempt++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) when (attempt < 100) { Thread.Sleep(100); }
            }
            General.ApiUrl = "http://127.0.0.1:" + port + "/Account/";
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class GeneralTests : IClassFixture<StubServer>
    {
        // Each test starts signed in as demo, in the first company and fiscal year, with no cached lists.
        public GeneralTests(StubServer server)
        {
            General.Login("demo", "demo123");
            General.CompanyId = General.Companies[0].Id.ToString();
            General.FiscalYearId = General.Companies[0].FiscalYears[0].Id.ToString();
            // Clearing the caches makes the next read of Customers or Products fetch again for the
            // company just selected.
            General.Customers = null;
            General.Products = null;
        }

        private static string PhotoPath(int productId)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeroPOS", "ProductImages", productId + ".jpg");
        }

        [Fact]
        public void Login_StoresTokenAndCompaniesWithFiscalYears()
        {
            General.Token = null;
            // Clearing the token first proves that Login sets it anew.
            General.Login("demo", "demo123");

            Assert.False(string.IsNullOrEmpty(General.Token));
            Assert.Equal(new[] { "Himal Traders", "Pokhara Stores" }, General.Companies.Select(c => c.Name));
            var year = General.Companies[0].FiscalYears[0];
            Assert.Equal("2082/83", year.FiscalYear1);
            Assert.Equal(new DateTime(2025, 7, 17), year.StartDate);
            Assert.Equal("2083-03-31", year.EndCustomDate);
        }

        [Fact]
        public void Login_WithWrongPassword_ThrowsAndLeavesTokenAndCompanies()
        {
            string token = General.Token;
            // Company does not override Equals, so the later comparison checks that the very same
            // Company objects remain rather than a reloaded copy; ToList snapshots them before the
            // failing login.
            var companies = General.Companies.ToList();

            Assert.Throws<HttpRequestException>(() => General.Login("demo", "wrong"));

            Assert.Equal(token, General.Token);
            Assert.Equal(companies, General.Companies);
        }

        [Fact]
        public void CompanyHeader_SelectsThatCompanysCustomers()
        {
            General.CompanyId = General.Companies[1].Id.ToString();

            Assert.Equal(new[] { "Ram Gurung", "Lakeside Cafe" }, General.Customers.Select(c => c.Name));
            General.CompanyId = "999";
            // Clearing the cache forces a fetch for the unknown company, which the stub rejects.
            General.Customers = null;
            Assert.Throws<HttpRequestException>(() => General.Customers);
        }

        [Fact]
        public void InvoiceSetup_IsReadFromTheServer()
        {
            Assert.Equal("HT-", General.InvoiceSetup.Prefix);
        }

        [Fact]
        public void CustomerUpdate_AddsCustomer_SeenAfterCustomersIsReset()
        {
            Assert.DoesNotContain(General.Customers, c => c.Name == "Bishnu Thapa");

            var answered = General.CustomerUpdate(new Customer { Name = "Bishnu Thapa" });

            Assert.Contains(answered, c => c.Name == "Bishnu Thapa" && c.Id > 0);
            // The cached list still lacks the new customer until it is cleared.
            Assert.DoesNotContain(General.Customers, c => c.Name == "Bishnu Thapa");
            General.Customers = null;
            Assert.Contains(General.Customers, c => c.Name == "Bishnu Thapa");
            Assert.Throws<HttpRequestException>(() => General.CustomerUpdate(new Customer { Id = 999, Name = "Nobody" }));
        }

        [Fact]
        public void ProductUpdate_RenamesProduct()
        {
            // Single also checks that the name appears exactly once in the stub's list.
            var product = General.Products.Single(p => p.Name == "Sugar 1kg");

            var answered = General.ProductUpdate(new Product { Id = product.Id, Name = "Brown Sugar 1kg" });

            Assert.Equal("Brown Sugar 1kg", answered.Single(p => p.Id == product.Id).Name);
        }

        [Fact]
        public void ProductImage_DownloadsPhotoNamedByProductId()
        {
            // Removing any photo left from an earlier run keeps a leftover file from satisfying
            // the assertion.
            File.Delete(PhotoPath(1));

            General.ProductImage("Black Tea 250g");

            Assert.True(new FileInfo(PhotoPath(1)).Length > 0);
        }

        [Fact]
        public void ProductImage_WithoutPhotoOnServer_LeavesNoFile()
        {
            File.Delete(PhotoPath(2));

            General.ProductImage("Milk 1L");

            Assert.False(File.Exists(PhotoPath(2)));
        }

        [Fact]
        public void SaveInvoice_AnswersIdThatInvoiceAndInvoicesReturn()
        {
            // ClientApp is not set here, so the expected value must be filled in by General or the
            // stub when saving.
            int id = General.SaveInvoice(new Invoice { CustomerId = 2, Amount = 450.75m });

            var invoice = General.Invoice(id);
            Assert.Equal(2, invoice.CustomerId);
            Assert.Equal(450.75m, invoice.Amount);
            Assert.Equal("POS", invoice.ClientApp);
            Assert.Contains(General.Invoices(), i => i.Id == id);
        }

        [Fact]
        public void Invoice_WithIdZero_IsNull()
        {
            Assert.Null(General.Invoice(0));
        }

        [Fact]
        public void EncryptThenDecrypt_GivesTheTextBack()
        {
            string secret = General.Encrypt("demo123");

            // Checks that the output differs from the input, so an identity transform would fail.
            Assert.NotEqual("demo123", secret);
            Assert.Equal("demo123", General.Decrypt(secret));
        }

        [Fact]
        public void Encrypt_OfEmptyText_IsEmpty()
        {
            Assert.Equal("", General.Encrypt(""));
        }
    }
}
