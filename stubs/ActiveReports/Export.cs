// Stand-in for the report engine's PDF and Excel exports: a real PDF through PdfPig, a real .xls through NPOI.
namespace GrapeCity.ActiveReports.Export.Pdf.Section
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using UglyToad.PdfPig.Content;
    using UglyToad.PdfPig.Core;
    using UglyToad.PdfPig.Fonts.Standard14Fonts;
    using UglyToad.PdfPig.Writer;

    public enum ImageQuality
    {
        Lowest,
        Medium,
        Highest
    }

    public class PdfExport : IDisposable
    {
        private const double FONT_SIZE = 10;

        private bool disposed;

        /// <summary>
        /// In this stub, Export never reads ImageQuality or ImageResolution. In ActiveReports they
        /// set how images are compressed and at what resolution they are written into the PDF.
        /// </summary>
        public ImageQuality ImageQuality { get; set; }

        public int ImageResolution { get; set; }

        /// <summary>
        /// Writes one PDF page per document page, its lines top-down
        /// </summary>
        public void Export(SectionDocument document, string file)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("PdfExport");
            }

            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);

            foreach (IList<string> lines in document.Pages)
            {
                PdfPageBuilder page = builder.AddPage(PageSize.A4);
                double top = page.PageSize.Height - 50;

                for (int idx = 0; idx < lines.Count; idx++)
                {
                    page.AddText(lines[idx], FONT_SIZE, new PdfPoint(50, top - (idx * FONT_SIZE * 1.5)), font);
                }
            }

            File.WriteAllBytes(file, builder.Build());
        }

        public void Dispose()
        {
            this.disposed = true;
        }
    }
}

namespace GrapeCity.ActiveReports.Export.Excel.Section
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;

    public class XlsExport : IDisposable
    {
        private bool disposed;

        /// <summary>
        /// Writes an .xls sheet with a row per line, the pages one after the other
        /// </summary>
        public void Export(SectionDocument document, string file)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("XlsExport");
            }

            HSSFWorkbook workbook = new HSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("Report");
            int rowIndex = 0;

            foreach (IList<string> lines in document.Pages)
            {
                foreach (string line in lines)
                {
                    sheet.CreateRow(rowIndex++).CreateCell(0).SetCellValue(line);
                }
            }

            using (FileStream stream = File.Create(file))
            {
                workbook.Write(stream);
            }
        }

        public void Dispose()
        {
            this.disposed = true;
        }
    }
}
