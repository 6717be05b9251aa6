// Stand-in for Revit's API (not the real RevitAPI): its host program and tests reach the host-only members.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Revit")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Revit.Tests")]
