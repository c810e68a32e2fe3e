/*
 * Declares an empty BaseItem subclass for inventory read items.
 */
namespace Jalvovik.WMS.Models
{
    public class InventoryReadItemWrapper : BaseItem
    {
        
    }
}
