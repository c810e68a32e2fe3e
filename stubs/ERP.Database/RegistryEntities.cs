// Stand-in for ERP.Database: master data entities (customers, suppliers, products, combo box items, settings, permissions).
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Database
{
    public class Customer : BaseEntity
    {
        public string Code { get; set; }
        public string Name1 { get; set; }
        public bool IsActive { get; set; }
        public int? DepositId { get; set; }
        public int? BlockId { get; set; }
        public bool IsBlockIdManual { get; set; }
    }

    public class Supplier : BaseEntity
    {
        public string ExternalCode { get; set; }
        public string Name1 { get; set; }
    }

    public class Carrier : BaseEntity
    {
    }

    public class Destination : BaseEntity
    {
        public string Name1 { get; set; }
        public string Address { get; set; }
        public decimal? Distance { get; set; }
        public int? CityId { get; set; }
        public virtual City City { get; set; }
    }

    public class Plant : BaseEntity
    {
        public string Name1 { get; set; }
        public string Address { get; set; }
        public decimal? Distance { get; set; }
        public int? CityId { get; set; }
        public virtual City City { get; set; }
    }

    public class City : BaseEntity
    {
        public string Name { get; set; }
    }

    public class Product : BaseEntity
    {
        public string Code { get; set; }
        public string Description1 { get; set; }
        public int? Grammage { get; set; }
        public decimal? Dimension1 { get; set; }
        public int ProductGroupId { get; set; }
        public virtual ProductGroup ProductGroup { get; set; }
        public virtual ICollection<PaperTypeProductRange> PaperTypeProductRanges { get; set; } = new HashSet<PaperTypeProductRange>();
        public virtual ICollection<Bom> Boms { get; set; } = new HashSet<Bom>();
    }

    public class ProductGroup : BaseEntity
    {
        public string Code { get; set; }
        public int MaterialId { get; set; }
        public virtual Material Material { get; set; }
    }

    public class Material : BaseEntity
    {
        public int ProductTypeId { get; set; }
        [ForeignKey(nameof(ProductTypeId))]
        public virtual ComboBoxItem ProductTypeIdComboBoxItem { get; set; }
    }

    public class Bom : BaseEntity
    {
        public int ProductId { get; set; }
        public int Type { get; set; }
        public virtual ICollection<BomComponent> BomComponents { get; set; } = new HashSet<BomComponent>();
    }

    public class BomComponent : BaseEntity
    {
        public int BomId { get; set; }
        public int? BomRoutingId { get; set; }
        public virtual BomRouting BomRouting { get; set; }
    }

    public class BomRouting : BaseEntity
    {
        public int Sequence { get; set; }
        public int? PalletTypeId { get; set; }
        public virtual PalletType PalletType { get; set; }
        public int? PalletOverallWidth { get; set; }
        public int? PalletOverallLength { get; set; }
        public int? PalletOverallHeight { get; set; }
    }

    public class PalletType : BaseEntity
    {
        public string Description { get; set; }
    }

    public class PaperType : BaseEntity
    {
        public string Code { get; set; }
        public string ExternalCode { get; set; }
        public string Description { get; set; }
    }

    public class PaperTypeProductRange : BaseEntity
    {
        public int ProductId { get; set; }
        public int PaperTypeId { get; set; }
        public virtual PaperType PaperType { get; set; }
    }

    public class ComboBox : BaseEntity
    {
        public string Description { get; set; }
    }

    public class ComboBoxItem : BaseEntity
    {
        public string Name { get; set; }
        public int ComboBoxId { get; set; }
        public virtual ComboBox ComboBox { get; set; }
    }

    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int SettingCategoryId { get; set; }
        public virtual SettingCategory SettingCategory { get; set; }
    }

    public class SettingCategory : BaseEntity
    {
        public string Name { get; set; }
    }

    public class Table : BaseEntity
    {
        public string Name { get; set; }
    }

    public class SecureField : BaseEntity
    {
        public string Name { get; set; }
    }

    public class UserSecureField : BaseEntity
    {
        public int? UserId { get; set; }
        public int? RoleId { get; set; }
        public int SecureFieldId { get; set; }
        public virtual SecureField SecureField { get; set; }
        public bool IsVisible { get; set; }
        public bool IsReadOnly { get; set; }
    }
}
