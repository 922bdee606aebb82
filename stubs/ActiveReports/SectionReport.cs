// Stand-in for the report engine (a renderer): a report is a document of pages of text lines.
namespace GrapeCity.ActiveReports
{
    using System.Collections.Generic;

    public class SectionReport
    {
        public SectionReport()
        {
            this.Document = new SectionDocument();
        }

        public SectionDocument Document { get; private set; }
    }

    /// <summary>
    /// The rendered report: each page is a list of text lines
    /// </summary>
    public class SectionDocument
    {
        public SectionDocument()
        {
            this.Pages = new List<IList<string>>();
        }

        public List<IList<string>> Pages { get; private set; }
    }
}
