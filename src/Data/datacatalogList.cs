/*
 * Wraps a nullable array of catalog objects with an integer count.
 */
namespace jalmevio.Data;

public class datacatalogList
{
	public datacatalogObject[]? objects { get; set; }
	public int count { get; set; }
}
