// Stand-in for the Revit API (not Autodesk's code): the structural role a new family instance takes.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
