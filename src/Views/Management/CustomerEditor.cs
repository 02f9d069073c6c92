/*
 * Builds a two-column editor dialog for a Customer, fills the country and price-list choice lists
 * from the database first, then saves the edited object through a callback. The lookups are
 * queried before Editor.Edit is called, so the combos see the data as it stood when the dialog
 * opened. On save, a zero Id inserts a row and any other Id updates the existing row. Edit returns
 * whatever Editor.Edit returns.
 */
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

public static class CustomerEditor
{
    public static bool Edit(Customer c)
    {
        // lookups
        var countries = Db.Query<ManagementWindow.Country>("select * from Country order by Name");
        // The first entry has a null Id, so a customer can be saved with no price list. Casting to
        // long? here and in the mapped rows below gives every entry the same anonymous type.
        var lists = new List<object> { new { Id = (long?)null, Name = "—" } };
        // Only enabled price lists are offered. Dapper fills the value tuple by column position,
        // so Id and Name must stay in this order in the select.
        lists.AddRange(Db.Query<(long Id, string Name)>("select Id, Name from PriceList where IsEnabled=1 order by Name").Select(x => new { Id = (long?)x.Id, Name = x.Name }));

        // The fields from Phone onward set Column = 1. This keeps them apart from the first eight
        // fields, which leave Column unset, and goes with columns: 2.
        return Editor.Edit(c, L.T("Mgmt.Customers"), new[]
        {
            new Field("Name",       L.T("Customer.Name"),       FieldKind.Text) { Required = true },
            new Field("Code",       L.T("Customer.Code"),       FieldKind.Text),
            new Field("TaxNumber",  L.T("Customer.TaxNumber"),  FieldKind.Text),
            new Field("ICE",        "ICE",                      FieldKind.Text),
            new Field("Address",    L.T("Customer.Address"),    FieldKind.Text),
            new Field("City",       L.T("Customer.City"),       FieldKind.Text),
            new Field("PostalCode", L.T("Customer.PostalCode"), FieldKind.Text),
            new Field("CountryId",  L.T("Customer.Country"),    FieldKind.Combo) { Items = countries },

            new Field("Phone",      L.T("Customer.Phone"),      FieldKind.Text)   { Column = 1 },
            new Field("Email",      L.T("Customer.Email"),      FieldKind.Text)   { Column = 1 },
            new Field("Discount",   L.T("Customer.Discount") + " (%)", FieldKind.Number) { Column = 1 },
            new Field("DueDays",    L.T("Customer.DueDays"),    FieldKind.Int)    { Column = 1 },
            new Field("LoyaltyCard",L.T("Customer.LoyaltyCard"),FieldKind.Text)   { Column = 1 },
            new Field("PriceListId",L.T("Mgmt.PriceLists"),     FieldKind.Combo)  { Items = lists, Column = 1 },
            new Field("Notes",      L.T("Customer.Notes"),      FieldKind.Multiline) { Column = 1 },
            new Field("IsCustomer", L.T("Customer.IsCustomer"), FieldKind.Bool)   { Column = 1 },
            new Field("IsSupplier", L.T("Customer.IsSupplier"), FieldKind.Bool)   { Column = 1 },
            new Field("TaxExempt",  L.T("Customer.TaxExempt"),  FieldKind.Bool)   { Column = 1 },
            new Field("IsEnabled",  L.T("Common.Enabled"),      FieldKind.Bool)   { Column = 1 },
        }, () =>
        {
            // Both statements take their parameters from c's properties by name. The Id returned
            // by the insert is written back to c, so saving the same object again runs the update
            // instead of a second insert.
            if (c.Id == 0)
                c.Id = Db.Insert(@"insert into Customer(Code,Name,TaxNumber,ICE,Address,City,PostalCode,CountryId,Phone,Email,Discount,IsCustomer,IsSupplier,IsEnabled,DueDays,TaxExempt,LoyaltyCard,PriceListId,Notes)
                    values(@Code,@Name,@TaxNumber,@ICE,@Address,@City,@PostalCode,@CountryId,@Phone,@Email,@Discount,@IsCustomer,@IsSupplier,@IsEnabled,@DueDays,@TaxExempt,@LoyaltyCard,@PriceListId,@Notes)", c);
            else
                Db.Exec(@"update Customer set Code=@Code,Name=@Name,TaxNumber=@TaxNumber,ICE=@ICE,Address=@Address,City=@City,PostalCode=@PostalCode,CountryId=@CountryId,Phone=@Phone,Email=@Email,Discount=@Discount,
                    IsCustomer=@IsCustomer,IsSupplier=@IsSupplier,IsEnabled=@IsEnabled,DueDays=@DueDays,TaxExempt=@TaxExempt,LoyaltyCard=@LoyaltyCard,PriceListId=@PriceListId,Notes=@Notes where Id=@Id", c);
            // This callback returns true whenever the database call completes.
            return true;
        }, columns: 2);
    }
}
