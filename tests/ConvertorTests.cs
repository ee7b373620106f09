/*
 * Tests write CSV text to a temporary file in Windows-1251 and pass it to
 * EodConvertor.LoadToXDocFromXml with the CORR schema. They then check the returned XDocument and
 * the HTML report. The cases cover mapping records to DATA elements and marking empty fields nil,
 * quoted semicolons and line breaks, field length limits, dropped characters, rejecting non-CSV
 * files, reading a locked read-only file, a schema without a target namespace, and
 * culture-independent decimal parsing.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Allabex.Budget.EODConvertors.convert_dict_gkh_corr;
using Xunit;

namespace Allabex.Budget.EODConvertors.Tests
{
    public class ConvertorTests
    {
        /// <summary>
        /// Thirteen column names in record order. The header line itself yields no DATA element:
        /// two data lines give two rows.
        /// </summary>
        private const string Header = "ogrn;inn;kpp;typeaccount;account;bname;ks;bik;binn;bcpp;kp;cguid;cdate_edit\r\n";
        /// <summary>
        /// Loaded once from the test output directory, so CORR.xsd must be copied beside the test
        /// assembly.
        /// </summary>
        private static readonly XDocument Xsd = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CORR.xsd"));
        private static readonly XNamespace Ns = "urn:allabex-budget:dict:corr";
        /// <summary>
        /// Empty fields come back as elements carrying xsi:nil="true".
        /// </summary>
        private static readonly XName Nil = XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance");

        /// <summary>
        /// The extension parameter lets a test feed a non-CSV name. The parameter "p" is expected
        /// to reappear in the report.
        /// </summary>
        private static XDocument Convert(string text, out string htmlReport, string extension = ".csv", XDocument xsd = null)
        {
            var path = Path.ChangeExtension(Path.GetTempFileName(), extension);
            File.WriteAllText(path, text, Encoding.GetEncoding(1251));
            try
            {
                return new EodConvertor().LoadToXDocFromXml(path, xsd ?? Xsd, new DataSet(), "p", out htmlReport);
            }
            finally
            {
                // Runs even if the converter throws, so no temporary CSV is left behind.
                File.Delete(path);
            }
        }

        [Fact]
        public void ConvertsRecordsIntoCorrDocument()
        {
            string htmlReport;
            var doc = Convert(Header
                + "1;2;3;Счёт Ё №1;5;\"Банк; Москва\";7;8;9;10;11;12;13\r\n"
                + "21;;23;24;25;26;27;28;29;30;31;32;33\r\n",
                out htmlReport);

            Assert.Equal(Ns + "CORR", doc.Root.Name);
            var rows = doc.Root.Elements(Ns + "DATA").ToArray();
            Assert.Equal(2, rows.Length);
            // Child element names must match the header columns one for one and in order.
            Assert.Equal(Header.TrimEnd().Split(';'), rows[0].Elements().Select(e => e.Name.LocalName));
            // The semicolon inside the quoted bank name becomes a space and the quotes are kept. Ё
            // and № survive the 1251 round trip.
            Assert.Equal("1;2;3;Счёт Ё №1;5;\"Банк  Москва\";7;8;9;10;11;12;13", string.Join(";", rows[0].Elements().Select(e => e.Value)));
            Assert.Equal("21", rows[1].Element(Ns + "ogrn").Value);
            // On the second row only the empty inn is nil; every other field has a value.
            Assert.Equal(new[] { "inn" }, rows[1].Elements().Where(e => (string)e.Attribute(Nil) == "true").Select(e => e.Name.LocalName));
            Assert.Contains("convert_dict_gkh_corr(p)", htmlReport);
            Assert.Contains("Конвертер отработал успешно", htmlReport);
        }

        [Fact]
        public void ReadsFileThatIsReadOnlyAndHeldOpenByAnotherProgram()
        {
            var path = Path.ChangeExtension(Path.GetTempFileName(), ".csv");
            File.WriteAllText(path, Header + "1;2;3;4;5;6;7;8;9;10;11;12;13\r\n", Encoding.GetEncoding(1251));
            try
            {
                // This writer handle stays open during conversion. Conversion succeeds only if the
                // converter opens the file for reading and shares write access with this handle.
                using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    File.SetAttributes(path, FileAttributes.ReadOnly);
                    string htmlReport;
                    var doc = new EodConvertor().LoadToXDocFromXml(path, Xsd, new DataSet(), "", out htmlReport);

                    Assert.Equal("1", doc.Root.Element(Ns + "DATA").Element(Ns + "ogrn").Value);
                }
            }
            finally
            {
                // File.Delete refuses a read-only file, so the attribute is cleared first.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        [Fact]
        public void RefusesFileThatIsNotCsv()
        {
            string htmlReport;
            var doc = Convert(Header, out htmlReport, ".txt");

            // A wrong extension yields an empty document and an error report rather than an
            // exception.
            Assert.Null(doc.Root);
            Assert.Contains("должен быть с раширением *.CSV", htmlReport);
            Assert.DoesNotContain("успешно", htmlReport);
        }

        [Fact]
        public void CutsLongFieldsAndDropsCharactersOutsideKeptSet()
        {
            string htmlReport;
            // The pipe and tab are dropped, so "1|2\t3" becomes "123". Example: typeaccount of
            // 1001 chars is cut to 999 while 1000 is kept, and bname of 101 is cut to 99 while 100
            // is kept.
            var doc = Convert(Header
                + "1|2\t3;;;" + new string('т', 1001) + ";;" + new string('б', 101) + ";;;;;;;Ёё№\r\n"
                + ";;;" + new string('т', 1000) + ";;" + new string('б', 100) + ";;;;;;;\r\n",
                out htmlReport);
            var rows = doc.Root.Elements().ToArray();

            Assert.Equal("123", rows[0].Element(Ns + "ogrn").Value);
            Assert.Equal("Ёё№", rows[0].Element(Ns + "cdate_edit").Value);
            Assert.Equal(999, rows[0].Element(Ns + "typeaccount").Value.Length);
            Assert.Equal(99, rows[0].Element(Ns + "bname").Value.Length);
            Assert.Equal(1000, rows[1].Element(Ns + "typeaccount").Value.Length);
            Assert.Equal(100, rows[1].Element(Ns + "bname").Value.Length);
        }

        [Fact]
        public void ReadsLineEndingInQuoteAndQuotedLineBreak()
        {
            string htmlReport;
            // A quote at line end stays in the value. A CRLF inside quotes becomes a space and the
            // record continues onto the next line.
            var doc = Convert(Header
                + "1;1;1;t;4;b;6;7;8;9;10;11;\"12\"\r\n"
                + "3;3;3;\"Счёт\r\nмногострочный\";4;b;6;7;8;9;10;11;13\r\n",
                out htmlReport);
            var rows = doc.Root.Elements().ToArray();

            Assert.Equal(2, rows.Length);
            Assert.Equal("\"12\"", rows[0].Element(Ns + "cdate_edit").Value);
            Assert.Equal("3", rows[1].Element(Ns + "ogrn").Value);
            Assert.Equal("\"Счёт многострочный\"", rows[1].Element(Ns + "typeaccount").Value);
            Assert.Equal("13", rows[1].Element(Ns + "cdate_edit").Value);
        }

        [Fact]
        public void SchemaWithoutTargetNamespaceGivesNoNamespace()
        {
            // No targetNamespace, so BaseUri returns "" and all elements are created without a
            // namespace.
            var xsd = XDocument.Parse("<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='CORR' /></xs:schema>");
            string htmlReport;
            var doc = Convert(Header + "1;2;3;4;5;6;7;8;9;10;11;12;13\r\n", out htmlReport, xsd: xsd);

            Assert.Equal("", EodConvertor.BaseUri(xsd));
            Assert.Equal(XName.Get("CORR"), doc.Root.Name);
            Assert.Equal(XName.Get("ogrn"), doc.Root.Element("DATA").Elements().First().Name);
        }

        [Fact]
        public void ToDecimalTakesDotAndCommaInAnyCulture()
        {
            // The current culture is saved and restored in finally, so the switch does not leak
            // into other tests on this thread.
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                foreach (var name in new[] { "ru-RU", "en-US" })
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
                    // ru-RU uses a comma as decimal separator and en-US a dot; ToDecimal must read
                    // 1.5 from both forms under each culture.
                    Assert.Equal(1.5m, "1.5".ToDecimal());
                    Assert.Equal(1.5m, "1,5".ToDecimal());
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
