// Stand-in for Syncfusion DocIO (Syncfusion is not served here): the members that this module calls,
// reading and writing real .docx files through NPOI's XWPF. The body of a loaded document is its one section.
// The licence stays in force: nothing sets this copy licensed, so every saved document begins with a notice line.
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.OpenXmlFormats.Wordprocessing;
using NPOI.XWPF.UserModel;
using Syncfusion.Drawing;

namespace Syncfusion.DocIO
{
    /// <summary>
    /// Only Docx exists in this stub, and the constructor and Save ignore the format argument and
    /// always read and write .docx. DocIO's FormatType also covers Doc, Rtf, Html and Txt and
    /// decides the format used.
    /// </summary>
    public enum FormatType
    {
        Docx
    }
}

namespace Syncfusion.DocIO.DLS
{
    /// <summary>
    /// Only Left and Center exist here; DocIO's HorizontalAlignment also has Right and Justify,
    /// among others.
    /// </summary>
    public enum HorizontalAlignment
    {
        Left,
        Center
    }

    public enum PageOrientation
    {
        Portrait,
        Landscape
    }

    public class WordDocument : IDisposable
    {
        private const string UnlicensedNotice = "Created with an unlicensed copy of Syncfusion DocIO.";

        private readonly XWPFDocument _document;
        private bool _noticeAdded;

        public WordDocument()
        {
            _document = new XWPFDocument();
        }

        public WordDocument(Stream stream, FormatType formatType)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            _document = new XWPFDocument(copy);
            Sections.Add(new WSection(_document, new List<IBodyElement>(_document.BodyElements)));
        }

        public WSectionCollection Sections { get; } = new WSectionCollection();

        public WSection AddSection()
        {
            var section = new WSection(_document, new List<IBodyElement>());
            Sections.Add(section);
            return section;
        }

        public void Save(Stream stream, FormatType formatType)
        {
            if (!_noticeAdded)
            {
                _noticeAdded = true;
                _document.CreateParagraph().CreateRun().SetText(UnlicensedNotice);
                var body = _document.Document.body;
                var last = body.Items.Count - 1;
                var item = body.Items[last];
                var name = body.ItemsElementName[last];
                body.Items.RemoveAt(last);
                body.ItemsElementName.RemoveAt(last);
                body.Items.Insert(0, item);
                body.ItemsElementName.Insert(0, name);
            }

            var buffer = new MemoryStream();
            _document.Write(buffer);
            var bytes = buffer.ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Does nothing in this stub, unlike DocIO, where disposing a WordDocument releases the
        /// document.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class WSectionCollection
    {
        private readonly List<WSection> _sections = new List<WSection>();

        internal void Add(WSection section) => _sections.Add(section);

        public void RemoveAt(int index)
        {
            _sections[index].RemoveContent();
            _sections.RemoveAt(index);
        }
    }

    public class WSection
    {
        private readonly XWPFDocument _document;
        private readonly List<IBodyElement> _elements;
        private WPageSetup _pageSetup;

        internal WSection(XWPFDocument document, List<IBodyElement> elements)
        {
            _document = document;
            _elements = elements;
        }

        public WPageSetup PageSetup => _pageSetup ??= new WPageSetup(_document);

        public IWTable AddTable() => new WTable(_document, _elements);

        internal void RemoveContent()
        {
            foreach (var element in _elements)
            {
                var position = _document.BodyElements.IndexOf(element);
                if (position >= 0)
                {
                    _document.RemoveBodyElement(position);
                }
            }

            _elements.Clear();
        }
    }

    public class WPageSetup
    {
        private readonly CT_SectPr _sectPr;

        internal WPageSetup(XWPFDocument document)
        {
            var body = document.Document.body;
            _sectPr = body.sectPr ?? body.AddNewSectPr();
            _sectPr.pgSz ??= new CT_PageSz { w = 11906, h = 16838, wSpecified = true, hSpecified = true };
            Margins = new PageMargins(_sectPr.pgMar ?? _sectPr.AddPageMar());
        }

        public PageMargins Margins { get; }

        public PageOrientation Orientation
        {
            get => _sectPr.pgSz.orient == ST_PageOrientation.landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
            set
            {
                var size = _sectPr.pgSz;
                var longSide = Math.Max(size.w, size.h);
                var shortSide = Math.Min(size.w, size.h);
                var landscape = value == PageOrientation.Landscape;
                size.w = landscape ? longSide : shortSide;
                size.h = landscape ? shortSide : longSide;
                size.orient = landscape ? ST_PageOrientation.landscape : ST_PageOrientation.portrait;
                size.orientSpecified = true;
            }
        }
    }

    public class PageMargins
    {
        private readonly CT_PageMar _pageMar;

        internal PageMargins(CT_PageMar pageMar)
        {
            _pageMar = pageMar;
        }

        public float Top { get => _pageMar.top / 20f; set => _pageMar.top = (ulong)(value * 20); }
        public float Bottom { get => _pageMar.bottom / 20f; set => _pageMar.bottom = (ulong)(value * 20); }
        public float Left { get => _pageMar.left / 20f; set => _pageMar.left = (ulong)(value * 20); }
        public float Right { get => _pageMar.right / 20f; set => _pageMar.right = (ulong)(value * 20); }
    }

    public interface IWTable
    {
        WTableCell this[int row, int column] { get; }

        void ResetCells(int rowsCount, int columnsCount);
    }

    public class WTable : IWTable
    {
        private readonly XWPFDocument _document;
        private readonly List<IBodyElement> _sectionElements;
        private WTableCell[,] _cells;

        internal WTable(XWPFDocument document, List<IBodyElement> sectionElements)
        {
            _document = document;
            _sectionElements = sectionElements;
        }

        public WTableCell this[int row, int column] => _cells[row, column];

        public void ResetCells(int rowsCount, int columnsCount)
        {
            var table = _document.CreateTable(rowsCount, columnsCount);
            _sectionElements.Add(table);
            _cells = new WTableCell[rowsCount, columnsCount];
            for (var row = 0; row < rowsCount; row++)
            {
                for (var column = 0; column < columnsCount; column++)
                {
                    _cells[row, column] = new WTableCell(table.GetRow(row).GetCell(column));
                }
            }
        }
    }

    public class WTableCell
    {
        private readonly XWPFTableCell _cell;
        private float _width;
        private bool _firstParagraphTaken;

        internal WTableCell(XWPFTableCell cell)
        {
            _cell = cell;
            CellFormat = new CellFormat(cell);
        }

        public CellFormat CellFormat { get; }

        public float Width
        {
            get => _width;
            set
            {
                _width = value;
                var tc = _cell.GetCTTc();
                var tcPr = tc.tcPr ?? tc.AddNewTcPr();
                var tcW = tcPr.tcW ?? tcPr.AddNewTcW();
                tcW.type = ST_TblWidth.dxa;
                tcW.w = ((int)(value * 20)).ToString();
            }
        }

        public WParagraph AddParagraph()
        {
            var paragraph = _firstParagraphTaken ? _cell.AddParagraph() : _cell.Paragraphs[0];
            _firstParagraphTaken = true;
            return new WParagraph(paragraph);
        }
    }

    public class CellFormat
    {
        private readonly XWPFTableCell _cell;
        private Color _backColor;

        internal CellFormat(XWPFTableCell cell)
        {
            _cell = cell;
        }

        public Color BackColor
        {
            get => _backColor;
            set
            {
                _backColor = value;
                _cell.SetColor(value.ToHex());
            }
        }
    }

    public class WParagraph
    {
        private readonly XWPFParagraph _paragraph;

        internal WParagraph(XWPFParagraph paragraph)
        {
            _paragraph = paragraph;
            ParagraphFormat = new WParagraphFormat(paragraph);
        }

        public WParagraphFormat ParagraphFormat { get; }

        public WTextRange AppendText(string text)
        {
            var run = _paragraph.CreateRun();
            run.SetText(text);
            return new WTextRange(run);
        }
    }

    public class WParagraphFormat
    {
        private readonly XWPFParagraph _paragraph;

        internal WParagraphFormat(XWPFParagraph paragraph)
        {
            _paragraph = paragraph;
        }

        public HorizontalAlignment HorizontalAlignment
        {
            get => _paragraph.Alignment == ParagraphAlignment.CENTER ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            set => _paragraph.Alignment = value == HorizontalAlignment.Center ? ParagraphAlignment.CENTER : ParagraphAlignment.LEFT;
        }
    }

    public class WTextRange
    {
        internal WTextRange(XWPFRun run)
        {
            CharacterFormat = new WCharacterFormat(run);
        }

        public WCharacterFormat CharacterFormat { get; }
    }

    public class WCharacterFormat
    {
        private readonly XWPFRun _run;
        private Color _textColor;

        internal WCharacterFormat(XWPFRun run)
        {
            _run = run;
        }

        public string FontName { get => _run.FontFamily; set => _run.FontFamily = value; }

        public float FontSize { get => (float)_run.FontSize; set => _run.FontSize = value; }

        public bool Bold { get => _run.IsBold; set => _run.IsBold = value; }

        public Color TextColor
        {
            get => _textColor;
            set
            {
                _textColor = value;
                _run.SetColor(value.ToHex());
            }
        }
    }
}
