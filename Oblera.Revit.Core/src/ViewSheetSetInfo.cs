using System.Collections.Generic;
using Oblera.Util;
using RevitView = Autodesk.Revit.DB.View;
using RevitViewSheet = Autodesk.Revit.DB.ViewSheet;
using RevitViewSheetSet = Autodesk.Revit.DB.ViewSheetSet;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// All Sheets and Views from a ViewSheetSet
    /// </summary>
    internal class ViewSheetSetInfo
    {
        internal readonly RevitViewSheetSet ViewSheetSet;
        internal readonly IReadOnlyList<RevitView> Views;
        internal readonly IReadOnlyList<RevitViewSheet> ViewSheets;
        internal readonly DictionaryOfLists<long, long> ViewSheetIdToViewIds;

        internal ViewSheetSetInfo(
            RevitViewSheetSet viewSheetSet
        )
        {
            ViewSheetSet = viewSheetSet;
            var viewsById = new Dictionary<long, RevitView>();
            var viewSheets = new List<RevitViewSheet>();
            var viewSheetToViews = new DictionaryOfLists<long, long>();

            // Get all the .Views in the .ViewSheetSet, including Schedules, Legends, and Drafting Views, in addition to Sheets
            //      e.g. in ViewSheetSets named "All Schedules" or "All Drafting Views"
            // Get all the 2d and 3d views we can export and map to their owning View Sheet

            foreach (var o in ViewSheetSet.Views)
            {
                // Skips non-View entries and views that cannot be printed.
                if (!(o is RevitView v && RevitUtil.CanPrintView(v)))
                {
                    continue;
                }

                // Sheets are kept apart and their placed views are collected here, because the
                // set's Views does not list the views placed on a sheet.
                if (v is RevitViewSheet vs)
                {
                    // This ViewSheet needs to be handled on its own, because .Views does not port Viewport.PlacedView innerViews
                    // Yes, the Sheet itself is a View object in .Views, but it does not communicate all the
                    //      elements that appear on the sheet
                    viewSheets.Add(vs);

                    // And nested within the ViewSheet are all views on it
                    foreach (var innerView in RevitUtil.GetExportable2dChildViews(vs))
                    {
                        // TryAdd keeps the first view with a given id, so a view placed on several
                        // sheets, or also listed directly, appears once in Views while each sheet
                        // still records it.
                        viewsById.TryAdd(innerView.Id.GetValue(), innerView);
                        viewSheetToViews.Add(vs.Id.GetValue(), innerView.Id.GetValue());
                    }

                    continue;
                }

                // Non-viewport views: Schedules, Legends, Drafting Views
                if (RevitUtil.IsExportable2dViewType(v.ViewType))
                {
                    viewsById.TryAdd(v.Id.GetValue(), v);
                }
            }

            Views = new List<RevitView>(viewsById.Values);
            ViewSheets = viewSheets;
            ViewSheetIdToViewIds = viewSheetToViews;
        }
    }
}
