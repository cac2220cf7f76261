/*
 * Pairs a name with a Revit parameter; Compare orders pairs by name, fitting sort delegates.
 */
using Autodesk.Revit.DB;

namespace ZallaNix
{
    internal class ParamPair
    {
        public string sName;
        public Parameter param;
        public static int Compare(ParamPair left, ParamPair right)
        {
            return DMUtil.StringCompare(left.sName, right.sName);
        }
    }
}
