/*
 * Checks which single message SendFlow and RecipientCheck give for a recipient entry, starting
 * from a default entry and changing one field at a time.
 */
using ZensaVik.Core;

namespace ZensaVik.Tests.Core;

public class SendRulesTests
{
    /// <summary>
    /// The same provider list is passed to every check.
    /// </summary>
    private static readonly string[] Providers = ["microsoft"];

    [Fact]
    public void Recipient_step_asks_for_the_first_missing_or_wrong_detail()
    {
        // By default the email is ticked and the check is SMS, but no mobile is given, so the
        // default entry itself fails on the mobile.
        RecipientEntry Entry(string email = "ann@hill.example", bool ticked = true, string mobile = "", string check = "sms", bool bySms = false) =>
            new("Ann Lee", "", email, ticked, mobile, check, LinkBySms: bySms);

        // An empty email is reported before anything else.
        Assert.Equal(SendFlow.EmailNeeded, SendFlow.RecipientProblem(Entry(email: ""), Providers));
        // An unticked box means the email hasn't been confirmed.
        Assert.Equal("Double-check the email address, then tick the box.", SendFlow.RecipientProblem(Entry(ticked: false), Providers));
        Assert.Equal("Enter their mobile for the SMS code, e.g. 0412 345 678.", SendFlow.RecipientProblem(Entry(), Providers));
        // Five digits are refused as not being an Australian mobile.
        Assert.Equal("That isn't an Australian mobile number. Check it, e.g. 0412 345 678.", SendFlow.RecipientProblem(Entry(mobile: "12345"), Providers));
        Assert.Null(SendFlow.RecipientProblem(Entry(mobile: "0412 345 678"), Providers));
        // A link going by SMS needs no email.
        Assert.Null(SendFlow.RecipientProblem(Entry(email: "", ticked: false, mobile: "0412 345 678", bySms: true), Providers));
        // A request needs some way to reach them, and "none" is no check for a send.
        Assert.Equal("Enter their email address or mobile, so the link can reach them.",
            SendFlow.RequestRecipientProblem(Entry(email: "", ticked: false), Providers));
        Assert.Equal("Choose how they'll prove it's them.", RecipientCheck.Problem("none", null, "ann@hill.example", Providers));
        // Sign-in is refused when the address has no @.
        Assert.Equal("Sign-in needs their email address.", RecipientCheck.Problem("signin", null, "ann", Providers));
    }
}
