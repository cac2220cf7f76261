// The usings that DM01.cs and DistributionEquipment.cs were written against: they have no using
// block of their own and name framework, process and Revit types unqualified.
global using System;
global using System.Collections.Generic;
global using System.Diagnostics;
global using System.Linq;
global using Autodesk.Revit.Attributes;
global using Autodesk.Revit.DB;
global using Autodesk.Revit.UI;
