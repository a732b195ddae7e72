/*
 * Holds one imported advisor as an immutable record derived from ImportRecord, which receives
 * SourceId through the base constructor while every other value sits in an init-only property. The
 * explicit constructor and the matching Deconstruct give it the shape of a positional record, so
 * values go in and come out in the same order, SourceId first.
 */
namespace BravaRix.Core;

public sealed record AdvisorRecord : ImportRecord
{
    /// <summary>
    /// Each argument is stored exactly as passed, with no checks, trimming or defaults, so empty
    /// strings and nulls reach the properties unchanged.
    /// </summary>
    public AdvisorRecord(
        string SourceId,
        int Number,
        string Title,
        string FirstName,
        string LastName,
        DateOnly BirthDate,
        string Street,
        int PostalCode,
        string City,
        string Phone1,
        string Phone2,
        bool Trainee,
        string TravelExpenseMode,
        string VatMode,
        int? SocialInsuranceNumber,
        string Gender,
        IReadOnlyList<int?> OccupationGroups,
        int? BankCode,
        string Bic,
        string BankName,
        string BankAccount,
        string Iban
    ) : base(SourceId)
    {
        this.Number = Number;
        this.Title = Title;
        this.FirstName = FirstName;
        this.LastName = LastName;
        this.BirthDate = BirthDate;
        this.Street = Street;
        this.PostalCode = PostalCode;
        this.City = City;
        this.Phone1 = Phone1;
        this.Phone2 = Phone2;
        this.Trainee = Trainee;
        this.TravelExpenseMode = TravelExpenseMode;
        this.VatMode = VatMode;
        this.SocialInsuranceNumber = SocialInsuranceNumber;
        this.Gender = Gender;
        this.OccupationGroups = OccupationGroups;
        this.BankCode = BankCode;
        this.Bic = Bic;
        this.BankName = BankName;
        this.BankAccount = BankAccount;
        this.Iban = Iban;
    }

    /// <summary>
    /// Init-only setters let a with-expression copy an advisor and replace single values while each
    /// instance stays unchanged after construction.
    /// </summary>
    public int Number { get; init; }
    public string Title { get; init; }
    public string FirstName { get; init; }
    public string LastName { get; init; }
    public DateOnly BirthDate { get; init; }
    public string Street { get; init; }
    public int PostalCode { get; init; }
    public string City { get; init; }
    public string Phone1 { get; init; }
    public string Phone2 { get; init; }
    public bool Trainee { get; init; }
    public string TravelExpenseMode { get; init; }
    public string VatMode { get; init; }
    /// <summary>
    /// SocialInsuranceNumber and BankCode are nullable, so an absent value stays null instead of
    /// becoming 0.
    /// </summary>
    public int? SocialInsuranceNumber { get; init; }
    public string Gender { get; init; }
    /// <summary>
    /// Record equality calls the list's own Equals, which for List&lt;T&gt; or arrays compares
    /// references, so two advisors holding equal groups in different list instances are not equal;
    /// entries may be null.
    /// </summary>
    public IReadOnlyList<int?> OccupationGroups { get; init; }
    public int? BankCode { get; init; }
    public string Bic { get; init; }
    public string BankName { get; init; }
    public string BankAccount { get; init; }
    public string Iban { get; init; }

    /// <summary>
    /// Returns values in constructor order with SourceId first, so positional patterns such as var
    /// (sourceId, number, ...) = advisor line up with the constructor, and reordering these
    /// parameters changes what every such caller receives.
    /// </summary>
    public void Deconstruct(
        out string SourceId,
        out int Number,
        out string Title,
        out string FirstName,
        out string LastName,
        out DateOnly BirthDate,
        out string Street,
        out int PostalCode,
        out string City,
        out string Phone1,
        out string Phone2,
        out bool Trainee,
        out string TravelExpenseMode,
        out string VatMode,
        out int? SocialInsuranceNumber,
        out string Gender,
        out IReadOnlyList<int?> OccupationGroups,
        out int? BankCode,
        out string Bic,
        out string BankName,
        out string BankAccount,
        out string Iban
    )
    {
        SourceId = this.SourceId;
        Number = this.Number;
        Title = this.Title;
        FirstName = this.FirstName;
        LastName = this.LastName;
        BirthDate = this.BirthDate;
        Street = this.Street;
        PostalCode = this.PostalCode;
        City = this.City;
        Phone1 = this.Phone1;
        Phone2 = this.Phone2;
        Trainee = this.Trainee;
        TravelExpenseMode = this.TravelExpenseMode;
        VatMode = this.VatMode;
        SocialInsuranceNumber = this.SocialInsuranceNumber;
        Gender = this.Gender;
        OccupationGroups = this.OccupationGroups;
        BankCode = this.BankCode;
        Bic = this.Bic;
        BankName = this.BankName;
        BankAccount = this.BankAccount;
        Iban = this.Iban;
    }
}
