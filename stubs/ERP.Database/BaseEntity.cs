// Stand-in for ERP.Database: base class of the ERP database entities.
namespace ERP.Database
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
        public bool IsDeleted { get; set; }
    }
}
