/*
 * An empty class that declares no members and holds no data.
 */
namespace LantaTix
{
    public class MenuItemData
    {
    }
}
