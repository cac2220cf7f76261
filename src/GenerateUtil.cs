using Autodesk.Revit.DB;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using System.Collections.Generic;

namespace ZallaNix
{
    public static class GenerateUtil
    {
        /// <summary>
        /// Slides the box right, past each overlapping box in turn, keeping its width; OverlapBoxes
        /// must be sorted by Min.X for the early break to hold. Returns false only when cancelled,
        /// leaving any moves already made in place.
        /// </summary>
        public static bool FindEmptySpace(ref BoundingBoxXYZ box, out bool boxMoved, double offset, DMProgressBar progressBar, List<BoundingBoxXYZ> OverlapBoxes)
        {
            boxMoved = false;

            double width = DMUtil.Width(box);

            foreach (var item in OverlapBoxes)
            {
                //allow the user to cancel if they need
                if (progressBar != null && progressBar.Cancel) { return false; }

                //this box is to the right so stop
                if (item.Min.X > box.Max.X) { break; }

                //this box is to the left so keep moving
                if (item.Max.X < box.Min.X) { continue; }

                if (item.Overlaps(box))
                {
                    boxMoved = true;
                    // Moving changes box.Max, so later items in the list are tested against the
                    // new position. Example: width 2, item Max.X 5, offset 0.1 gives Min.X 5.1 and
                    // Max.X 7.1.
                    box.Min = new XYZ(item.Max.X + offset, box.Min.Y, box.Min.Z);
                    box.Max = new XYZ(box.Min.X + width, box.Max.Y, box.Max.Z);
                }
            }

            return true;
        }
    }
}
