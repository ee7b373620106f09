/*
 * Converts a semicolon-separated CSV file, read as code page 1251, into an XDocument whose CORR
 * root holds one DATA element per record, with element names in the target namespace of the
 * supplied XSD. LoadToXDocFromXml drives the work: it takes the namespace from BaseUri and gets
 * logical records from ReadReplace1310AndSplitToArray, which joins quoted multi-line fields and
 * blanks out semicolons inside quotes. It then maps the first thirteen fields of each record
 * through AddElement. An HTML fragment in htmlReport is built alongside and tells the caller
 * whether the file was rejected or converted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Allabex.Budget.EODConvertors.convert_dict_gkh_corr
{
    public class EodConvertor
    {
        public XDocument LoadToXDocFromXml(string path, XDocument xsd, DataSet sampleDs, string paramString, out string htmlReport)
        {
            var data = new XDocument();

            htmlReport =
                @"<font color='#000080'>Используется конвертер: <b>convert_dict_gkh_corr(" + paramString + ")</b></font><br>";
            var ns = BaseUri(xsd);
            // The comparison ignores case through ToUpper, so "data.csv" and "DATA.CSV" both pass;
            // any other extension returns a document with no root and only the error line in
            // htmlReport.
            if ((Path.GetExtension(path).ToUpper()) != ".CSV")
            {
                htmlReport = htmlReport +
                    @"<font color='#800000'><b>Принимаемый файл должен быть с раширением *.CSV</b></font>";
                return data;
            }

            var root = new XElement(XName.Get("CORR", ns));
            data.Add(root);

            XElement item = null;

            var lines = ReadReplace1310AndSplitToArray(path, Encoding.GetEncoding(1251));
            for (var i = 0; i < lines.Count; i++)
            {
                // Index 0 is the header row; because the reader drops blank lines, this is the
                // first non-empty record of the file.
                if (i != 0)
                {
                    item = new XElement(XName.Get("DATA", ns));

                    // The reader has already turned semicolons inside quoted fields into spaces,
                    // so this split cuts only at real delimiters, and quote characters stay in the
                    // values. A record with fewer than 13 fields throws IndexOutOfRangeException
                    // at the first missing index, and fields beyond the thirteenth are ignored.
                    var fields = lines[i].Split(';');

                    AddElement(item, "ogrn", fields[0], ns);                              //0
                    AddElement(item, "inn", fields[1], ns);                               //1
                    AddElement(item, "kpp", fields[2], ns);                               //2
                    AddElement(item, "typeaccount", fields[3].Replace("\r\n", " ").Length > 1000 ? fields[3].Replace("\r\n", " ").Substring(0, 999) : fields[3].Replace("\r\n", " "), ns);            //3
                    AddElement(item, "account", fields[4], ns);                           //4
                    AddElement(item, "bname", fields[5].Replace("\r\n", " ").Length > 100 ? fields[5].Replace("\r\n", " ").Substring(0, 99) : fields[5].Replace("\r\n", " "), ns);                           //5
                    AddElement(item, "ks", fields[6], ns);                                //6
                    AddElement(item, "bik", fields[7], ns);                               //7
                    AddElement(item, "binn", fields[8], ns);                              //8
                    AddElement(item, "bcpp", fields[9], ns);                              //9
                    AddElement(item, "kp", fields[10], ns);                               //10
                    AddElement(item, "cguid", fields[11], ns);                            //11
                    AddElement(item, "cdate_edit", fields[12], ns);                       //12

                    root.Add(item);
                }
            }

            // This line is reached only if every record converted; an exception from reading or
            // indexing propagates without a success line.
            htmlReport = htmlReport +
                @"<font color='#008000'><b>Конвертер отработал успешно</b></font>";

            return data;

        }

        /// <summary>
        /// Получает целевое пространство имен
        /// </summary>
        /// <param name="xsd">xsd схема</param>
        /// <returns>Целевое пространство имен</returns>
        public static String BaseUri(XDocument xsd)
        {
            //Получаем схему
            var schema = XmlSchema.Read(xsd.CreateReader(), null);
            // XmlSchema.Read with a null handler throws on schema errors; an XSD without
            // targetNamespace yields an empty string, and XName.Get then produces unqualified
            // element names.
            return schema.TargetNamespace ?? "";
        }

        /// <summary>
        /// Добавляет узел в узел list
        /// </summary>
        /// <param name="list">XML узел, представляющий запись таблицы</param>
        /// <param name="name">Имя поля записи</param>
        /// <param name="value">Значение поля записи</param>
        /// <param name="ns">Пространство имен</param>
        private static void AddElement(XElement list, string name, object value, string ns)
        {
            // Only non-empty strings are filtered; null goes straight to the nil handling below.
            if ((value is string) && (!String.IsNullOrEmpty(value.ToString())))
            {
                // Removes every character outside printable ASCII except '|', and outside Cyrillic
                // letters and the numero sign, so tabs, control characters and '|' disappear:
                // "12|34" becomes "1234". A value made only of such characters ends up empty and
                // is marked nil.
                string newValue = Regex.Replace(value.ToString(), @"[^\x20-\x7B\x7D-\x7EЁ№ёА-я]*", string.Empty);

                if (!newValue.Equals(value))
                {
                    value = newValue;
                }
            }

            var element = new XElement(XName.Get(name, ns), value);
            var nullValue = false;
            if (value == null)
            {
                nullValue = true;
            }
            else if (value is string && string.IsNullOrEmpty((string)value))
            {
                nullValue = true;
            }

            // A null or empty value still produces an element, with no text, carrying nil="true"
            // in the XML Schema instance namespace.
            if (nullValue)
            {
                element.Add(new XAttribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"), "true"));
            }

            list.Add(element);
        }

        private List<string> ReadReplace1310AndSplitToArray(string path, Encoding enc)
        {
            var lines = new List<string>();
            var newLine = "";
            var inQuotes = false;
            var LRCR = '0';

            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var bs = new BufferedStream(fs))
                    using (var sr = new StreamReader(bs, enc))
                    {
                        string s;
                        while ((s = sr.ReadLine()) != null)
                        {
                            for (var i = 0; i < s.Length; i++)
                            {
                                var current = s[i];

                                if (inQuotes)
                                {
                                    switch (current)
                                    {
                                        case '\n':
                                        case '\r':
                                        case ';':
                                            newLine = newLine + " ";
                                            break;
                                        // The continue skips the check at the end of the loop
                                        // body, so a closing quote does not reopen the run at
                                        // once. A doubled quote "" inside a field therefore closes
                                        // and then reopens it, and both characters are kept.
                                        case '"':
                                            inQuotes = false;
                                            newLine = newLine + current;
                                            continue;
                                        default:
                                            newLine = newLine + current;
                                            break;
                                    }
                                }
                                else
                                {
                                    switch (current)
                                    {
                                        case '\n':
                                        {
                                            if (LRCR == '\r')
                                            {
                                                lines.Add(newLine);
                                                newLine = "";
                                                LRCR = '0';
                                            }
                                            else
                                            {
                                                LRCR = '0';
                                            }
                                        }
                                            break;
                                        case '\r':
                                            LRCR = LRCR == '0' ? current : '0';
                                            break;
                                        default:
                                        {
                                            newLine = newLine + current;
                                            // Outside quotes, a record ends at the last character
                                            // of the physical line; when the line ends with a
                                            // closing quote instead, the check after the loop adds
                                            // the record.
                                            if (i == s.Length - 1)
                                            {
                                                lines.Add(newLine);
                                                newLine = "";
                                            }
                                        }
                                            break;
                                    }
                                }
                                // The opening quote was already appended by the default branch
                                // above, so only the state changes here.
                                if (current == '"')
                                {
                                    inQuotes = true;
                                }
                            }
                            // ReadLine отбрасывает перевод строки: в кавычках он становится пробелом, иначе строка закончена
                            if (inQuotes)
                            {
                                newLine = newLine + " ";
                            }
                            else if (newLine != "")
                            {
                                lines.Add(newLine);
                                newLine = "";
                            }
                        }
                    }

            return lines;
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Rewrites the separator to the current culture's one and parses with Convert.ToDecimal
        /// under that culture: in a "." culture, "1,5" becomes "1.5" and gives 1.5. Group
        /// separators are not handled, so "1,234.5" turns into "1.234.5" and throws
        /// FormatException. For a culture with any other decimal separator, the method returns 0
        /// without parsing.
        /// </summary>
        public static decimal ToDecimal(this string number)
        {
            switch (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
            {
                case ".":
                    return Convert.ToDecimal(number.Replace(",", "."));
                case ",":
                    return Convert.ToDecimal(number.Replace(".", ","));
                default:
                    return decimal.Zero;
            }
        }
    }
}
