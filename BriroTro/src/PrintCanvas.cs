/*
 * Describes one printable canvas, read either from a plain dictionary or from a JSON token, with
 * an identifier, a localized display name, a size in millimetres and an optional figure name. The
 * figure name is turned lazily into the first page of a PDF, looked up first among the assembly's
 * embedded resources and then beside the assembly file, and kept once loaded. Two canvases compare
 * equal by identifier and size alone.
 */
using DocumentKit;
using Newtonsoft.Json.Linq;
using PDFium;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace BriroTro
{
    public class PrintCanvas : IEquatable<PrintCanvas>
    {
        private enum DictionaryKeys { identifier, size_mm, figureImageName }
        private PdfPage _cachedFigureImage;

        public PrintCanvas(Dictionary<string, object> dictionary)
        {
            this.Identifier = (string)dictionary[DictionaryKeys.identifier.ToString()];
            // The display name is looked up under a key built from the identifier, so identifier
            // A4 reads Canvas_A4_name.
            this.Name = LocalizableTable.Main["Canvas_" + this.Identifier + "_name"];

            var sizeDict = (Dictionary<string, object>)dictionary.GetValueOrNull(DictionaryKeys.size_mm.ToString());
            this.Size_mm = new Size(Convert.ToDouble(sizeDict["Width"]), Convert.ToDouble(sizeDict["Height"]));
            this.FigureImageName = (string)dictionary.GetValueOrNull(DictionaryKeys.figureImageName.ToString());
        }

        public PrintCanvas(JToken token)
        {
            this.Identifier = token[DictionaryKeys.identifier.ToString()].ToObject<string>();
            this.Name = LocalizableTable.Main["Canvas_" + this.Identifier + "_name"];

            var sizeDict = token[DictionaryKeys.size_mm.ToString()].ToObject<Dictionary<string, double>>();
            this.Size_mm = new Size(sizeDict["Width"], sizeDict["Height"]);
            // The null-conditional call leaves FigureImageName null when the token has no such
            // key.
            this.FigureImageName = token[DictionaryKeys.figureImageName.ToString()]?.ToObject<string>();
        }

        /// <summary>
        /// Name and FigureImageName play no part, so canvases differing only in those count as
        /// equal, which matches the hash below.
        /// </summary>
        public bool Equals(PrintCanvas other)
        {
            return (this.Identifier == other?.Identifier
                && this.Size_mm == other?.Size_mm);
        }

        public override int GetHashCode()
        {
            return this.Identifier.GetHashCode()
                ^ this.Size_mm.GetHashCode();
        }

        public string Identifier { get; }
        public string Name { get; }

        public Size Size_mm { get; }

        public string FigureImageName { get; }

        public PdfPage FigureImage
        {
            get
            {
                var imageName = this.FigureImageName;

                // Only a successful load is cached; when nothing is found, the search repeats on
                // every access and null is returned.
                if (this._cachedFigureImage == null && !String.IsNullOrEmpty(imageName))
                {
                    Console.WriteLine("figureImageName: " + imageName);

                    PdfDocument pdfDocument = null;

                    // 指定の画像が、リソースに含まれているかどうか調べて、
                    // あるならそのデータを得る
                    var assembly = Assembly.GetExecutingAssembly();
                    // Matching is by substring, so the first resource whose name contains
                    // .Images.<name>.pdf is used whatever its namespace prefix.
                    string resourceName = assembly.GetManifestResourceNames()
                        .FirstOrDefault(name => name.Contains(".Images." + imageName + ".pdf"));

                    if (resourceName != null)
                    {
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            var pdfBytes = new byte[stream.Length];
                            stream.Read(pdfBytes, 0, pdfBytes.Length);
                            pdfDocument = new PdfDocument(pdfBytes);
                        }
                    }
                    else
                    {
                        // 検索が失敗したらアセンブリのあるフォルダを当たる
                        var assemblyPath = Path.GetDirectoryName(assembly.Location);
                        var imagePath = Path.Combine(assemblyPath, imageName + ".pdf");

                        Console.WriteLine("imagePath: " + imagePath);

                        if (File.Exists(imagePath))
                        {
                            pdfDocument = new PdfDocument(imagePath);
                        }
                    }

                    // The comparison is false when no document was opened or it has no pages,
                    // which leaves the cache empty.
                    if (pdfDocument?.GetPageCount() > 0)
                    {
                        this._cachedFigureImage = pdfDocument.GetPage(0);
                    }
                }

                return this._cachedFigureImage;
            }
        }

        public string SizeDescription
        {
            get
            {
                // A 100 by 148 size gives "100 × 148 mm".
                return $"{this.Size_mm.Width} × {this.Size_mm.Height} mm";
            }
        }
    }
}
