/*
 * Holds one imported advisory office as an immutable record derived from ImportRecord, with
 * SourceId passed to the base constructor, the other ten values in init-only properties, and a
 * Deconstruct that returns them in constructor order, SourceId first.
 */
namespace BravaRix.Core;

public sealed record AdvisoryOfficeRecord : ImportRecord
{
    /// <summary>
    /// Stores each argument as given; unlike the advisor record, the location arrives as free-text
    /// Address plus one combined PostalCodeAndCity string rather than separate postal code and
    /// city.
    /// </summary>
    public AdvisoryOfficeRecord(
        string SourceId,
        int Number,
        string Name,
        string Address,
        string PostalCodeAndCity,
        int? BankCode,
        string Bic,
        string BankName,
        string BankAccount,
        string Iban,
        int AreaCode
    ) : base(SourceId)
    {
        this.Number = Number;
        this.Name = Name;
        this.Address = Address;
        this.PostalCodeAndCity = PostalCodeAndCity;
        this.BankCode = BankCode;
        this.Bic = Bic;
        this.BankName = BankName;
        this.BankAccount = BankAccount;
        this.Iban = Iban;
        this.AreaCode = AreaCode;
    }

    public int Number { get; init; }
    public string Name { get; init; }
    public string Address { get; init; }
    public string PostalCodeAndCity { get; init; }
    /// <summary>
    /// BankCode is nullable, so an office without one keeps null instead of 0, while AreaCode is a
    /// plain int and always holds a value.
    /// </summary>
    public int? BankCode { get; init; }
    public string Bic { get; init; }
    public string BankName { get; init; }
    public string BankAccount { get; init; }
    public string Iban { get; init; }
    public int AreaCode { get; init; }

    public void Deconstruct(
        out string SourceId,
        out int Number,
        out string Name,
        out string Address,
        out string PostalCodeAndCity,
        out int? BankCode,
        out string Bic,
        out string BankName,
        out string BankAccount,
        out string Iban,
        out int AreaCode
    )
    {
        SourceId = this.SourceId;
        Number = this.Number;
        Name = this.Name;
        Address = this.Address;
        PostalCodeAndCity = this.PostalCodeAndCity;
        BankCode = this.BankCode;
        Bic = this.Bic;
        BankName = this.BankName;
        BankAccount = this.BankAccount;
        Iban = this.Iban;
        AreaCode = this.AreaCode;
    }
}
