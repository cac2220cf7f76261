/*
 * Builds a table out of Revit detail lines and text notes in a single view, from rows that are
 * queued before anything is drawn. Callers set line styles and text types, add columns with widths
 * in inches, and then queue header, section, column-header, data and calculation rows. Draw later
 * lays the rows out top to bottom from Origin inside one transaction. The text type setters and
 * ToInternalWidth multiply sheet sizes by the view scale, so all layout math runs in model units.
 * Every line and note that Draw creates is appended to InsertedElements.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit;
using Autodesk.Revit.UI;

using System.Linq;


namespace ZallaNix
{
    public class ScheduleMaker
    {
        /// <summary>
        /// Top-left corner of the table in view coordinates; each drawn row moves the current Y
        /// downward from here.
        /// </summary>
        public XYZ Origin { get; set; } = new XYZ(0, 0, 0);
        public double TextOffsetX { get; set; } = .15;
        public double TextSize { get; set; } = 0.2;
        public string Note { get; set; } = "";
        /// <summary>
        /// Column widths in model units, one per AddColumn call and parallel to
        /// _columnWidthsInches; the row inserters compare their cell counts with this list.
        /// </summary>
        public List<double> ColumnWidths { get; private set; } = new List<double>();
        /// <summary>
        /// Lines and notes created by Draw, in creation order; DrawLine and every note creation
        /// append here, and Draw never clears it.
        /// </summary>
        public List<Element> InsertedElements { get; private set; } = new List<Element>();

        /// <summary>
        /// Raw widths exactly as passed to AddColumn, in inches; TotalColumnWidth sums these rather
        /// than the scaled model widths.
        /// </summary>
        private readonly List<double> _columnWidthsInches = new List<double>();
        private readonly Document _doc;
        private readonly View _view;
        /// <summary>
        /// Rows in insertion order; Draw reads them in this order, and the first entry also seeds
        /// previousRow.
        /// </summary>
        private readonly List<RowEntry> _rows = new List<RowEntry>();
        private ElementId _headerTextType;
        private ElementId _subheaderTextType;
        private ElementId _sectionTextType;
        private ElementId _columnHeaderTextType;
        private ElementId _dataTextType;
        /// <summary>
        /// Stays null until its setter is called; DrawLine then leaves new curves in their default
        /// style.
        /// </summary>
        private Autodesk.Revit.DB.GraphicsStyle _borderLineStyle;
        private Autodesk.Revit.DB.GraphicsStyle _internalLineStyle;
        public double TotalColumnWidth => _columnWidthsInches.Sum();

        /// <summary>
        /// Fallback heights and offsets in model units; they apply when no text type is set or the
        /// name does not resolve to a TextNoteType.
        /// </summary>
        private double _headerTextHeight = 0.3;
        private double _subheaderTextHeight = 0.15;
        private double _sectionTextHeight = 0.15;
        private double _columnHeaderTextHeight = 0.15;
        private double _dataTextHeight = 0.15;

        private double _headerTextOffset = 0.3;
        private double _subheaderTextOffset = 0.15;
        private double _sectionTextOffset = 0.15;
        private double _columnHeaderTextOffset = 0.15;
        private double _dataTextOffset = 0.15;


        /// <summary>
        /// double.MaxValue makes every Math.Min in Draw pick the computed wrap width until a text
        /// type supplies its real limit.
        /// </summary>
        private double _headerTextMaxWidth = double.MaxValue;
        private double _subheaderTextMaxWidth = double.MaxValue;
        private double _sectionTextMaxWidth = double.MaxValue;
        private double _columnHeaderTextMaxWidth = double.MaxValue;
        private double _dataTextMaxWidth = double.MaxValue;

        // Constructors
        public ScheduleMaker(Document doc, View view)
        {
            _doc = doc;
            _view = view;
        }

        /// <summary>
        /// Styles are only read when Draw runs, so they can be set in any order before it.
        /// </summary>
        public void SetBorderLineType(Autodesk.Revit.DB.GraphicsStyle lineTypeStyle) => _borderLineStyle = lineTypeStyle;
        public void SetInternalLineType(Autodesk.Revit.DB.GraphicsStyle lineTypeStyle) => _internalLineStyle = lineTypeStyle;

        /// <summary>
        /// Resolves the named type and, when it is a TextNoteType, multiplies its text size and
        /// leader offset by the view scale to get model distances; e.g. a size of 0.01 at scale 48
        /// becomes 0.48. The id is stored even if it does not resolve, and the earlier height,
        /// offset and width then stay.
        /// </summary>
        public void SetHeaderTextType(string optionName)
        {
            _headerTextType = DMUtil.GetTextNoteTypeId(optionName, _doc);
            if (_doc.GetElement(_headerTextType) is TextNoteType textType)
            {
                _headerTextHeight = DMUtil.GetParamDouble(textType, BuiltInParameter.TEXT_SIZE) * _view.Scale;
                _headerTextOffset = DMUtil.GetParamDouble(textType, BuiltInParameter.LEADER_OFFSET_SHEET) * _view.Scale;
                _headerTextMaxWidth = TextElement.GetMaximumAllowedWidth(_doc, _headerTextType);
            }
        }

        /// <summary>
        /// Follows the same steps as SetHeaderTextType, for the second line that Draw places under
        /// a header's text.
        /// </summary>
        public void SetSubheaderTextType(string optionName)
        {
            _subheaderTextType = DMUtil.GetTextNoteTypeId(optionName, _doc);
            if (_doc.GetElement(_subheaderTextType) is TextNoteType textType)
            {
                _subheaderTextHeight = DMUtil.GetParamDouble(textType, BuiltInParameter.TEXT_SIZE) * _view.Scale;
                _subheaderTextOffset = DMUtil.GetParamDouble(textType, BuiltInParameter.LEADER_OFFSET_SHEET) * _view.Scale;
                _subheaderTextMaxWidth = TextElement.GetMaximumAllowedWidth(_doc, _subheaderTextType);
            }
        }

        public void SetSectionTextType(string optionName)
        {
            _sectionTextType = DMUtil.GetTextNoteTypeId(optionName, _doc);
            if (_doc.GetElement(_sectionTextType) is TextNoteType textType)
            {
                _sectionTextHeight = DMUtil.GetParamDouble(textType, BuiltInParameter.TEXT_SIZE) * _view.Scale;
                _sectionTextOffset = DMUtil.GetParamDouble(textType, BuiltInParameter.LEADER_OFFSET_SHEET) * _view.Scale;
                _sectionTextMaxWidth = TextElement.GetMaximumAllowedWidth(_doc, _sectionTextType);
            }
        }

        /// <summary>
        /// These settings apply only to ColumnHeader rows.
        /// </summary>
        public void SetColumnHeaderTextType(string textType)
        {
            _columnHeaderTextType = DMUtil.GetTextNoteTypeId(textType, _doc);
            if (_doc.GetElement(_columnHeaderTextType) is TextNoteType txType)
            {
                _columnHeaderTextHeight = DMUtil.GetParamDouble(txType, BuiltInParameter.TEXT_SIZE) * _view.Scale;
                _columnHeaderTextOffset = DMUtil.GetParamDouble(txType, BuiltInParameter.LEADER_OFFSET_SHEET) * _view.Scale;
                _columnHeaderTextMaxWidth = TextElement.GetMaximumAllowedWidth(_doc, _columnHeaderTextType);
            }
        }

        /// <summary>
        /// The data settings serve Data, DataSection and Calculation rows and also the footer Note.
        /// </summary>
        public void SetDataTextType(string textType)
        {
            _dataTextType = DMUtil.GetTextNoteTypeId(textType, _doc);
            if (_doc.GetElement(_dataTextType) is TextNoteType txType)
            {
                _dataTextHeight = DMUtil.GetParamDouble(txType, BuiltInParameter.TEXT_SIZE) * _view.Scale;
                _dataTextOffset = DMUtil.GetParamDouble(txType, BuiltInParameter.LEADER_OFFSET_SHEET) * _view.Scale;
                _dataTextMaxWidth = TextElement.GetMaximumAllowedWidth(_doc, _dataTextType);
            }
        }

        /// <summary>
        /// Stores the width twice, as given in inches and converted to model units; a zero or
        /// negative width throws before either list changes.
        /// </summary>
        public void AddColumn(double width)
        {
            if (width <= 0) throw new ArgumentException("Column width must be positive.");
            _columnWidthsInches.Add(width);
            ColumnWidths.Add(ToInternalWidth(width));
        }

        /// <summary>
        /// Paper inches become model feet as inches times view scale over 12; e.g. 2 inches at
        /// scale 48 gives 8.
        /// </summary>
        private double ToInternalWidth(double widthInches)
        {
            var viewScale10Inches = _view.Scale;
            return (widthInches * viewScale10Inches) / 12; // 12 inches per foot
        }

        /// <summary>
        /// Header rows carry the title in FullWidthText and the subheader in FullWidthText2; Draw
        /// adds a second note only when FullWidthText2 is not "".
        /// </summary>
        public void InsertHeader(string text, string subheader)
        {
            var bDemoValue = String.IsNullOrEmpty(text);
            _rows.Add(new RowEntry
            {
                Type = RowType.Header,
                FullWidthText = bDemoValue ? text : DMLicense.DemoValue(text),
                FullWidthText2 = bDemoValue ? DMLicense.DemoValue(subheader) : subheader,

            });
        }

        /// <summary>
        /// Section rows leave FullWidthText2 at "", so Draw gives them a single centered note.
        /// </summary>
        public void InsertSection(string text)
        {
            _rows.Add(new RowEntry { Type = RowType.Section, FullWidthText = text });
        }

        /// <summary>
        /// Titles become plain cells with no indent and a span of 1; a count mismatch with
        /// ColumnWidths throws before the row is queued.
        /// </summary>
        public void InsertColumnHeaders(List<string> columnTitles)
        {
            if (columnTitles.Count != ColumnWidths.Count)
                throw new ArgumentException("Header count must match number of columns.");
            _rows.Add(new RowEntry { Type = RowType.ColumnHeader, Cells = columnTitles.Select(t => new CellInfo(t)).ToList() });
        }

        /// <summary>
        /// One entry per column is required even when spans are used; Draw skips the entries that a
        /// spanned cell covers.
        /// </summary>
        public void InsertData(List<CellInfo> cells)
        {
            if (cells.Count != ColumnWidths.Count)
                throw new ArgumentException("Row must match the number of columns.");
            _rows.Add(new RowEntry { Type = RowType.Data, Cells = cells });
        }

        /// <summary>
        /// A DataSection row always gets a border-style line above it, while a Data row that
        /// follows another Data row gets the internal style.
        /// </summary>
        public void InsertDataSection(List<CellInfo> cells)
        {
            if (cells.Count != ColumnWidths.Count)
                throw new ArgumentException("Row must match the number of columns.");
            _rows.Add(new RowEntry { Type = RowType.DataSection, Cells = cells });
        }

        /// <summary>
        /// This overload checks the count against ColumnWidths; the CellInfo overload below queues
        /// its list without that check.
        /// </summary>
        public void InsertCalculation(List<string> values)
        {
            if (values.Count != ColumnWidths.Count)
                throw new ArgumentException("Row must match the number of columns.");
            _rows.Add(new RowEntry { Type = RowType.Calculation, Cells = values.Select(t => new CellInfo(t)).ToList() });
        }

        public void InsertCalculation(List<CellInfo> cells)
        {
            _rows.Add(new RowEntry { Type = RowType.Calculation, Cells = cells });
        }

        /// <summary>
        /// Lays out all queued rows inside one transaction; starting it throws if another
        /// transaction is already open on the document. At least one row must be queued, because
        /// _rows[0] is read before the loop.
        /// </summary>
        public void Draw()
        {

            using (Transaction t = new Transaction(_doc, "Draw Schedule"))
            {
                t.Start();

                // If either coordinate exceeds 50000 in magnitude, only a line from the insertion
                // point to the model origin is drawn and committed, and no rows are drawn. The
                // first element in InsertedElements is highlighted with the message; the plain
                // message box appears only when that list is empty.
                if (Math.Abs(Origin.X) > 50000 || Math.Abs(Origin.Y) > 50000)
                {
                    // Lines far from origin will crash Revit
                    DrawLine(Origin, new XYZ(0, 0, 0), _borderLineStyle);
                    t.Commit();
                    if (InsertedElements.Count == 0)
                    {
                        DMUtil.MessageBox("Insertion point is too far from the origin." +
                        "\n\nInsert the schedule closer to the Revit origin.");
                    }
                    else
                    {
                        DMUtil.HighlightDevice(new UIDocument(_doc), InsertedElements.First().Id, "Insertion point is too far from the origin." +
                            "\n\nInsert the schedule closer to the Revit origin." +
                            "\n\nThe highlighted line indicates the location of the origin.");
                    }
                    return;
                }

                // currentY is the top of the row being drawn; each row case lowers it to that
                // row's bottom.
                double originX = Origin.X;
                double currentY = Origin.Y;
                double totalWidth = ColumnWidths.Sum();
                // Seeding previousRow with the first row makes the top edge follow the same rules
                // as every other edge: a first Header gets a border line, a first Data row gets
                // the internal style, and a first Calculation row gets no top line.
                var previousRow = _rows[0];

                foreach (var row in _rows)
                {
                    // Header, section and column header rows use the border style
                    GraphicsStyle gsStyle = row.Type switch
                    {
                        RowType.Header => _borderLineStyle,
                        RowType.Section => _borderLineStyle,
                        RowType.ColumnHeader => _borderLineStyle,
                        _ => _internalLineStyle,
                    };

                    // The line above each row is omitted between two consecutive Calculation rows.
                    // It uses the row's own style when a Data or DataSection row is followed by
                    // anything but a DataSection, and the border style otherwise. So Data then
                    // Data gives an internal line, while Data then DataSection gives a border
                    // line.
                    if (!(previousRow.Type == RowType.Calculation && row.Type == RowType.Calculation))
                    {
                        if ((previousRow.Type == RowType.Data || previousRow.Type == RowType.DataSection) && row.Type != RowType.DataSection)
                        {
                            DrawLine(new XYZ(originX, currentY, 0), new XYZ(originX + totalWidth, currentY, 0), gsStyle);
                        }
                        else
                        {
                            DrawLine(new XYZ(originX, currentY, 0), new XYZ(originX + totalWidth, currentY, 0), _borderLineStyle);
                        }
                    }

                    switch (row.Type)
                    {
                        case RowType.Header:
                        case RowType.Section:
                            // Header and section text is centered across the full table width and
                            // top-aligned one text offset below the row top.
                            XYZ origin = new XYZ(originX + totalWidth / 2, currentY - (row.Type == RowType.Header ? _headerTextOffset : _sectionTextOffset), 0);
                            var textType = row.Type == RowType.Header ? _headerTextType : _sectionTextType;
                            var textWidth = row.Type == RowType.Header ? _headerTextMaxWidth : _sectionTextMaxWidth;

                            var textOpts = new TextNoteOptions(textType)
                            {
                                VerticalAlignment = VerticalTextAlignment.Top,
                                HorizontalAlignment = HorizontalTextAlignment.Center,
                            };
                            // The wrap width is the table width minus one offset on each side,
                            // converted to sheet size by ToWidth and capped by the type's maximum
                            // width.
                            var textNote1 = TextNote.Create(_doc, _view.Id, origin, Math.Min(ToWidth(totalWidth, row.Type == RowType.Header ? _headerTextOffset : _sectionTextOffset), textWidth), row.FullWidthText, textOpts);
                            var bottomY = currentY;

                            // Regeneration comes first so that the new note's bounding box
                            // reflects its wrapped size before the row bottom is read from it.
                            _doc.Regenerate();
                            var box1 = DMUtil.BoundingBoxNotNull(textNote1, _view);
                            

                            // The subheader reuses the header's offset-based wrap width but caps
                            // it with the subheader type's own maximum width.
                            if (row.FullWidthText2 != "")
                            {
                                // The subheader is placed half a subheader height below the header
                                // text's box and top-aligned at that point.
                                var origin2 = new XYZ(origin.X, box1.Min.Y - (_subheaderTextHeight * 0.5), 0);
                                textOpts = new TextNoteOptions(_subheaderTextType)
                                {
                                    HorizontalAlignment = HorizontalTextAlignment.Center,
                                    VerticalAlignment = VerticalTextAlignment.Top,
                                };
                                var textNote2 = TextNote.Create(_doc, _view.Id, origin2, Math.Min(ToWidth(totalWidth, row.Type == RowType.Header ? _headerTextOffset : _sectionTextOffset), _subheaderTextMaxWidth), row.FullWidthText2, textOpts);
                                InsertedElements.Add(textNote2);
                                _doc.Regenerate();
                                var box2 = DMUtil.BoundingBoxNotNull(textNote2, _view);
                                // The row bottom is the bottom edge of the lowest note, with no
                                // extra margin below it.
                                bottomY = box2.Min.Y;
                            }
                            else
                            {
                                bottomY = box1.Min.Y;
                            }

                            // The side borders run from the row top down to that bottom; the next
                            // row's top line or the footer line closes the row.
                            DrawLine(new XYZ(originX, currentY, 0), new XYZ(originX, bottomY, 0), gsStyle);
                            DrawLine(new XYZ(originX + totalWidth, currentY, 0), new XYZ(originX + totalWidth, bottomY, 0), gsStyle);

                            // textNote1 is recorded after the subheader and the side lines, so it
                            // follows them in InsertedElements.
                            InsertedElements.Add(textNote1);
                            currentY = bottomY;
                            break;

                        case RowType.ColumnHeader:
                        case RowType.Data:
                        case RowType.DataSection:
                        case RowType.Calculation:
                            // Column headers use their own type settings, while Data, DataSection
                            // and Calculation rows all share the data settings.
                            var textHeight = row.Type == RowType.ColumnHeader ? _columnHeaderTextHeight : _dataTextHeight;
                            var textOffset = row.Type == RowType.ColumnHeader ? _columnHeaderTextOffset : _dataTextOffset;
                            var tType = row.Type == RowType.ColumnHeader ? _columnHeaderTextType : _dataTextType;
                            var txWidth = row.Type == RowType.ColumnHeader ? _columnHeaderTextMaxWidth : _dataTextMaxWidth;
                            var bottomRowY = currentY;
                            var bottomMidlineY = currentY;
                            // cellMeta pairs each created note with its vertical center, read
                            // after regeneration, for the centering move below.
                            var cellMeta = new List<Tuple<TextNote, double>>();
                            var notes = new List<TextNote>();
                            double cx = originX;
                            int colIndex = 0;



                            // The first pass creates the notes from left to right, with cx
                            // tracking the left edge of the current cell in model units.
                            while (colIndex < row.Cells.Count)
                            {
                                var cell = row.Cells[colIndex];
                                // A ColSpan of zero or less counts as one column.
                                int span = Math.Max(cell.ColSpan, 1); // Fall back to 1 if no span
                                double width = 0;
                                // CustomWidth is in inches like AddColumn and replaces the spanned
                                // width, but colIndex still advances by the span. For example,
                                // span 2 over widths 4 and 6 gives 10 unless CustomWidth is set.
                                if (cell.CustomWidth > 0)
                                {
                                    width = ToInternalWidth(cell.CustomWidth);
                                }
                                else
                                {
                                    // Skip and Take stop at the last column, so a span that runs
                                    // past the end sums only the remaining widths.
                                    width = ColumnWidths.Skip(colIndex).Take(span).Sum();
                                }


                                // An empty cell creates no note but still advances cx, which
                                // leaves a blank cell.
                                if (!string.IsNullOrEmpty(cell.Text))
                                {
                                    var textOptions = new TextNoteOptions(tType)
                                    {
                                        VerticalAlignment = VerticalTextAlignment.Top,
                                    };

                                    // Each indent level shifts the text right by two text heights;
                                    // e.g. level 1 with height 0.48 moves it 0.96 and narrows its
                                    // wrap width by the same amount.
                                    double indentAmount = cell.IndentLevel * textHeight * 2;

                                    XYZ pt;
                                    TextNote note;

                                    if (row.Type == RowType.ColumnHeader)
                                    {
                                        // Column titles are centered in the cell; other rows start
                                        // one offset in from the cell edge, plus the indent.
                                        pt = new XYZ(cx + width / 2, currentY - textOffset, 0);
                                        textOptions.HorizontalAlignment = HorizontalTextAlignment.Center;
                                        note = TextNote.Create(_doc, _view.Id, pt, Math.Min(ToWidth(width, textOffset), txWidth), cell.Text, textOptions);
                                    }
                                    else
                                    {
                                        pt = new XYZ(cx + textOffset + indentAmount, currentY - textOffset, 0);
                                        note = TextNote.Create(_doc, _view.Id, pt, Math.Min(ToWidth(width - indentAmount, textOffset), txWidth), cell.Text, textOptions);
                                    }
                                    InsertedElements.Add(note);
                                    notes.Add(note);
                                }

                                cx += width;
                                colIndex += span;
                            }

                            // Regeneration is needed only when notes exist; an all-empty row gets
                            // one text height plus an offset above and below, e.g. 0.48 + 2 × 0.5
                            // = 1.48.
                            if (notes.Count > 0)
                            {
                                _doc.Regenerate();
                            }
                            else
                            {
                                bottomRowY = currentY - textHeight - textOffset * 2;
                            }
                            // bottomRowY becomes the lowest note bottom; because it only
                            // decreases, bottomMidlineY ends at the midpoint between the row top
                            // and that bottom.
                            foreach (var note in notes)
                            {
                                var bounds = DMUtil.BoundingBoxNotNull(note, _view);
                                bottomRowY = Math.Min(bottomRowY, bounds.Min.Y);
                                bottomMidlineY = Math.Min(bottomMidlineY, (currentY + bottomRowY) * .5);
                                cellMeta.Add(new Tuple<TextNote, double>(note, (bounds.Min.Y + bounds.Max.Y) * .5));
                            }

                            // Each note moves vertically so its box center lands on the shared
                            // midline. For example, with a row top of 0 and one box from -0.5 to
                            // -1.5, the midline is -0.75 and the move is +0.25.
                            foreach (var cell in cellMeta)
                            {
                                DMUtil.Move(cell.Item1, new XYZ(0, bottomMidlineY - cell.Item2, 0));
                            }
                            cx = originX;
                            colIndex = 0;

                            // The second pass repeats the width rules, so the vertical dividers
                            // fall on the same cell edges as the text.
                            while (colIndex < row.Cells.Count)
                            {
                                var cell = row.Cells[colIndex];
                                int span = Math.Max(cell.ColSpan, 1);
                                double width = 0;
                                if (cell.CustomWidth > 0)
                                {
                                    width = ToInternalWidth(cell.CustomWidth);
                                }
                                else
                                {
                                    width = ColumnWidths.Skip(colIndex).Take(span).Sum();
                                }
                                // The left table edge always uses the border style; inner dividers
                                // use the row style, which is border for column headers and
                                // internal for data rows.
                                if (colIndex == 0 || row.Type != RowType.Calculation)
                                {
                                    // Only show first column line for calculation rows
                                    if (colIndex == 0)
                                    {
                                        DrawLine(new XYZ(cx, currentY, 0), new XYZ(cx, bottomRowY, 0), _borderLineStyle);
                                    }
                                    else
                                    {
                                        DrawLine(new XYZ(cx, currentY, 0), new XYZ(cx, bottomRowY, 0), gsStyle);
                                    }

                                }
                                cx += width;

                                colIndex += span;
                            }

                            // Final right boundary
                            DrawLine(new XYZ(cx, currentY, 0), new XYZ(cx, bottomRowY, 0), _borderLineStyle);

                            // The next row starts at this row's bottom, so its top line doubles as
                            // this row's bottom edge.
                            currentY = bottomRowY;
                            break;
                    }
                    previousRow = row;
                }

                // Footer line
                DrawLine(new XYZ(originX, currentY, 0), new XYZ(originX + ColumnWidths.Sum(), currentY, 0), _borderLineStyle);

                // The footer note sits one data offset inside the left edge and below the closing
                // line, and wraps to the table width.
                if (Note != "")
                {
                    var noteLocation = new XYZ(originX + _dataTextOffset, currentY - _dataTextOffset, 0);
                    var noteOptions = new TextNoteOptions(_dataTextType)
                    {
                        VerticalAlignment = VerticalTextAlignment.Top,
                        HorizontalAlignment = HorizontalTextAlignment.Left,
                    };
                    var Note2 = TextNote.Create(_doc, _view.Id, noteLocation, Math.Min(ToWidth(ColumnWidths.Sum(), _dataTextOffset), _dataTextMaxWidth), Note, noteOptions);
                    InsertedElements.Add(Note2);
                }

                // Only this path commits here; the far-origin path commits early and returns.
                t.Commit();

            }
        }

        /// <summary>
        /// Removes one offset from each side of a model-unit width and divides by the view scale to
        /// give a sheet-size wrap width. If the offsets exceed the width, the full width is used
        /// instead. For example, width 8, offset 0.5 and scale 48 give 7/48, about 0.146.
        /// </summary>
        private double ToWidth(double width, double offset)
        {
            var viewScale = _view.Scale;
            var w = width - (offset * 2);
            if (w < 0) w = width;
            var w2 = w / viewScale;
            return w2;
        }

        /// <summary>
        /// Creates a bound detail line in the view, applies the style only when one was set, and
        /// records the line in InsertedElements.
        /// </summary>
        private void DrawLine(XYZ start, XYZ end, Autodesk.Revit.DB.GraphicsStyle lineStyle)
        {
            Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(start, end);
            Autodesk.Revit.DB.DetailCurve detailLine = _doc.Create.NewDetailCurve(_view, line);
            if (lineStyle != null) detailLine.LineStyle = lineStyle;
            InsertedElements.Add(detailLine);
        }

        /// <summary>
        /// Header and Section rows use the two text fields and leave Cells null; all other row
        /// types use Cells.
        /// </summary>
        private sealed class RowEntry
        {
            public RowType Type;
            public List<CellInfo> Cells;
            public string FullWidthText = "";
            public string FullWidthText2 = "";
        }

        private enum RowType { Header, Section, ColumnHeader, Data, DataSection, Calculation }

        /// <summary>
        /// One table cell: its text, its indent level, its span in columns, and an optional width
        /// in inches that overrides the spanned width.
        /// </summary>
        public sealed class CellInfo
        {
            public CellInfo(string text, int indentLevel = 0, int colSpan = 1, double customWidth = 0)
            {
                // Null text becomes empty, which Draw treats as a blank cell.
                Text = text ?? string.Empty;
                IndentLevel = indentLevel;
                ColSpan = colSpan;
                CustomWidth = customWidth;
            }

            public string Text { get; }
            public int IndentLevel { get; } = 0;
            public int ColSpan { get; } = 1;
            public double CustomWidth { get; set; } = 0;

            /// <summary>
            /// Lets a string stand wherever a CellInfo is expected, with the default indent, span
            /// and width.
            /// </summary>
            public static implicit operator CellInfo(string text) => new CellInfo(text);
        }

    }
}
