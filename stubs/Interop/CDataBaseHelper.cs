// Stand-in for the product's CDataBaseHelper COM type library. The code imports the namespace
// and uses none of its types; a namespace is only seen through a type it holds.
namespace CDataBaseHelper
{
	internal static class TypeLibrary
	{
	}
}
