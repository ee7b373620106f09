using System;
using System.Data;
using System.IO;
using System.Xml.Linq;
using Allabex.Budget.EODConvertors.convert_dict_gkh_corr;

namespace Allabex.Budget.EODConvertors.Example
{
    /// <summary>
    /// Делает за программу Allabex Budget то, что она делает с конвертером: передает файл, схему и параметры, выводит результат
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // CORR.xsd is loaded from the executable's folder, so it must be copied there.
            var xsd = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CORR.xsd"));
            string htmlReport;
            // The first argument is the input file and is required; the second is an optional
            // parameter string that defaults to empty.
            var data = new EodConvertor().LoadToXDocFromXml(args[0], xsd, new DataSet(), args.Length > 1 ? args[1] : "", out htmlReport);

            Console.WriteLine(htmlReport);
            Console.WriteLine(data);
        }
    }
}
