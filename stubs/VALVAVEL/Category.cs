// Stand-in for the maker's VALVAVEL LoggingV4 library, which no registry serves.
namespace VALVAVEL.Core.Diagnostics.LoggingV4
{
	public enum Category
	{
		Generic,
	}
}
