// Stand-in for the Revit API (host program): views, sheets, sheet sets and schedules with their tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid = 0, ThreeDimensional = 102, FloorPlan = 109 }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType() { }
        public ViewFamily ViewFamily { get; internal set; } = ViewFamily.Invalid;
    }

    public class View : Element
    {
        internal View() { }

        public ViewType ViewType { get; internal set; } = ViewType.FloorPlan;
        private string _title;
        public string Title { get => _title ?? $"{ViewType}: {Name}"; internal set => _title = value; }
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        internal XYZ RightDirection => UpDirection.CrossProduct(ViewDirection).Normalize();
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public int Scale { get; internal set; } = 100;
        public bool IsTemplate { get; internal set; }
        public bool CanBePrinted { get; internal set; } = true;

        /// <summary>When given, exactly the elements the view shows; else it shows the model (and its own annotation in 2D).</summary>
        internal List<ElementId> ShownElementIds { get; set; }
        internal HashSet<ElementId> HiddenElementIds { get; } = new HashSet<ElementId>();

        internal virtual bool Is3D => ViewType == ViewType.ThreeD;

        /// <summary>Sheets, schedules, drafting views and legends show only their own elements.</summary>
        internal bool ShowsModel => !(this is ViewSheet || this is ViewSchedule || ViewType == ViewType.DraftingView || ViewType == ViewType.Legend);

        /// <summary>The elements the view shows, by id.</summary>
        internal IEnumerable<Element> VisibleElements()
        {
            var all = ShownElementIds != null
                ? ShownElementIds.Select(id => Document.GetElement(id)).Where(e => e != null)
                : Document.AllElements.Where(e => e.OwnerViewId == Id || (ShowsModel && IsModelGraphic(e, Is3D)));
            return all.Where(e => !HiddenElementIds.Contains(e.Id)).OrderBy(e => e.Id.Value);
        }

        /// <summary>Whether a view of the model (3D or not) shows the element without its being named: model elements with graphics, levels, grids and links, and in 2D annotation that no view owns.</summary>
        internal static bool IsModelGraphic(Element e, bool is3D)
        {
            if (e.ViewSpecific || e is ElementType || e is View || e is SpatialElement) return false;
            if (e is Level || e is Grid || e is RevitLinkInstance) return true;
            if (e.Category?.CategoryType == CategoryType.Annotation) return !is3D;
            return e.BuildGeometry().Any();
        }
    }

    public class View3D : View
    {
        internal View3D() { ViewType = ViewType.ThreeD; ViewDirection = new XYZ(1, -1, 1).Normalize(); UpDirection = XYZ.BasisZ; }

        internal override bool Is3D => true;
        public bool IsPerspective { get; internal set; }

        /// <summary>A new isometric 3D view, inside an open transaction only.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.AssertModifiable();
            var view = new View3D { Name = "{3D}", TypeId = viewFamilyTypeId ?? ElementId.InvalidElementId };
            return document.AddNewElement(view);
        }
    }

    public class ViewSheet : View
    {
        internal ViewSheet() { ViewType = ViewType.DrawingSheet; }
        internal List<ElementId> PlacedViewIds { get; } = new List<ElementId>();
        public ISet<ElementId> GetAllPlacedViews() => new SortedSet<ElementId>(PlacedViewIds);
    }

    public class ViewSet : IEnumerable
    {
        private readonly List<View> _views;
        internal ViewSet(IEnumerable<View> views) { _views = views.ToList(); }
        public IEnumerator GetEnumerator() => _views.GetEnumerator();
    }

    public class ViewSheetSet : Element
    {
        internal ViewSheetSet() { }
        internal List<ElementId> ViewIds { get; } = new List<ElementId>();
        /// <summary>Each listed view once.</summary>
        public ViewSet Views => new ViewSet(ViewIds.Distinct().Select(id => Document.GetElement(id)).OfType<View>());
    }

    public class ViewSchedule : View
    {
        internal ViewSchedule() { ViewType = ViewType.Schedule; }
        internal Dictionary<SectionType, List<List<string>>> Sections { get; } = new Dictionary<SectionType, List<List<string>>>();

        public TableData GetTableData() => new TableData(this);

        /// <summary>The text of a cell; throws for a section, row or column outside the table.</summary>
        public string GetCellText(SectionType sectionType, int row, int column)
        {
            if (!Sections.TryGetValue(sectionType, out var rows)) throw new ArgumentException("The schedule has no such section.", nameof(sectionType));
            if (row < 0 || row >= rows.Count) throw new ArgumentOutOfRangeException(nameof(row));
            var cells = rows[row];
            if (column < 0 || column >= ColumnCount(rows)) throw new ArgumentOutOfRangeException(nameof(column));
            return column < cells.Count ? cells[column] ?? string.Empty : string.Empty;
        }

        internal static int ColumnCount(List<List<string>> rows) => rows.Count == 0 ? 0 : rows.Max(r => r.Count);
    }

    public class TableData
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }

        /// <summary>The section's extents; a missing section is empty (last numbers below the first).</summary>
        public TableSectionData GetSectionData(SectionType sectionType) =>
            new TableSectionData(_schedule.Sections.TryGetValue(sectionType, out var rows) ? rows : new List<List<string>>());
    }

    public class TableSectionData
    {
        internal TableSectionData(List<List<string>> rows)
        {
            NumberOfRows = rows.Count; NumberOfColumns = ViewSchedule.ColumnCount(rows);
        }
        internal int NumberOfRows { get; }
        internal int NumberOfColumns { get; }
        public int FirstRowNumber => 0;
        public int LastRowNumber => NumberOfRows - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
    }
}
