/*
 * Signs in with the user and password from the command line, lists each company and fiscal year,
 * selects the first of each, then calls the customer, product, photo, invoice and encryption
 * operations in turn and prints each result. Every call goes through the static General class, so
 * the company and year chosen after the listing carry over to all later calls.
 */
using DaltaLix.lib;
using DaltaLix.Models;
using System;
using System.IO;
using System.Linq;

namespace DaltaLix.Example
{
    /// <summary>
    /// Runs every job of General the way the point-of-sale program does: Example.exe user password.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // A missing argument throws IndexOutOfRangeException inside this try as well, so
            // running with fewer than two arguments also ends with exit code 1.
            try
            {
                General.Login(args[0], args[1]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Sign-in failed: " + ex.Message);
                return 1;
            }
            foreach (var company in General.Companies)
            {
                Console.WriteLine("Company " + company.Id + ": " + company.Name + ", " + company.Address);
                foreach (var year in company.FiscalYears)
                    Console.WriteLine("  Fiscal year " + year.Id + ": " + year.FiscalYear1 + " (" + year.StartCustomDate + " to " + year.EndCustomDate + ")");
            }
            // Throws if there are no companies or the first has no fiscal years; the tests show
            // the company Id decides which company's customers come back.
            General.CompanyId = General.Companies[0].Id.ToString();
            General.FiscalYearId = General.Companies[0].FiscalYears[0].Id.ToString();
            Console.WriteLine("Invoice prefix: " + General.InvoiceSetup.Prefix);

            Console.WriteLine("Customers: " + String.Join(", ", General.Customers.Select(c => c.Name)));
            // The returned list is what the server answers; per the tests, the cached
            // General.Customers is not refreshed by this call.
            var customers = General.CustomerUpdate(new Customer { Name = "Walk-in Customer" });
            Console.WriteLine("After CustomerUpdate: " + String.Join(", ", customers.Select(c => c.Name)));

            Console.WriteLine("Products: " + String.Join(", ", General.Products.Select(p => p.Name)));
            var product = General.Products[0];
            // Keeping the existing Id makes this a rename of that product rather than a new one.
            var products = General.ProductUpdate(new Product { Id = product.Id, Name = product.Name.ToUpper() });
            Console.WriteLine("After ProductUpdate: " + String.Join(", ", products.Select(p => p.Name)));

            General.ProductImage();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeroPOS", "ProductImages");
            // A missing folder prints nothing after the colon instead of throwing.
            Console.WriteLine("Photos in MeroPOS/ProductImages: " + String.Join(", ", Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName) : new string[0]));

            int id = General.SaveInvoice(new Invoice { CustomerId = General.Customers[0].Id, Amount = 1250.50m });
            var invoice = General.Invoice(id);
            Console.WriteLine("Saved invoice " + invoice.Id + ": customer " + invoice.CustomerId + ", amount " + invoice.Amount + ", from " + invoice.ClientApp);
            Console.WriteLine("Invoices this fiscal year: " + General.Invoices().Count);

            string secret = General.Encrypt(args[1]);
            Console.WriteLine("Encrypted password: " + secret);
            Console.WriteLine("Decrypt gives it back: " + (General.Decrypt(secret) == args[1]));
            return 0;
        }
    }
}
