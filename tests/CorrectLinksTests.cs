/*
 * xUnit tests for the process that links host applications to the gateway's.
 * ExampleHost.CorrectLinks runs it with a given answer to its confirmation dialog and returns a
 * report. The tests then read the host's application and detail rows. They check four things: an
 * OK answer links each application that has a match and fills its detail record, Cancel leaves the
 * loaded data as it was, a site with no gateway applications gets its own report, and the screen
 * opens with instructions and editable user columns.
 */
using PX.Data;
using System;
using System.Linq;
using VALNEVIK.AdvancedLive.Objects.CA;
using VALNEVIK.AdvancedLive.Objects.CA.DAC;
using VALNEVIK.MB.LegacyBankFeeds.DAC;
using Xunit;

public class CorrectLinksTests : HostTest
{
    [Fact]
    public void LinksEveryApplicationThatHasAMatch()
    {
        Start();
        var report = ExampleHost.CorrectLinks(Data, WebDialogResult.OK);

        Assert.Contains("No matching application found in Bank Feed Gateway for Application REF-NONE", report);
        // Each row is flattened to RefNbr, ApplicationID, FeedID, Result, StatusID and
        // ExternalStatusMessageID. REF-NONE has no match, so its ids print empty and the spaces
        // stay, giving "REF-NONE   P 1 ".
        Assert.Equal(new[]
        {
            "REF-CARD APP-CARD FEED-CARD S 2 3",
            "REF-PASS APP-PASS FEED-PASS C 3 4",
            "REF-TYPED APP-TYPED FEED-TYPED C 3 1",
            "REF-AU APP-AU FEED-AU P 1 1",
            "REF-NZ APP-NZ FEED-NZ F 5 1",
            "REF-PROD APP-PROD FEED-PROD O 1 1",
            "REF-NONE   P 1 ",
        }, ExampleHost.Rows<MBBankFeedApplication>().Where(a => a.RefNbr.StartsWith("REF")).Select(a => $"{a.RefNbr} {a.ApplicationID} {a.FeedID} {a.Result} {a.StatusID} {a.ExternalStatusMessageID}"));
        var details = ExampleHost.Rows<MBBankFeedApplicationDetail>().ToDictionary(d => d.ID);
        // ToDictionary throws on a repeated ID, so this also proves that IDs 1 to 6 are unique.
        Assert.Equal(new int?[] { 1, 2, 3, 4, 5, 6 }, details.Keys.Order());
        Assert.Equal(("Operating", "Sydney"), (details[2].AccountName, details[2].BranchName));
        // The account number and the BSB are stored as Base64 of 256 bytes, so the test checks
        // only their decoded length.
        Assert.Equal(256, Convert.FromBase64String(details[2].AccountNumber).Length);
        Assert.Equal(256, Convert.FromBase64String(details[5].BSBBank).Length);
        Assert.Equal("01", details[5].AccountSuffix);
        // A card detail keeps the last four digits and the name on the card, but no account
        // number.
        Assert.Equal(("4321", "J SMITH", null), (details[1].LastFourDigits, details[1].NameOnCard, details[1].AccountNumber));
    }

    [Fact]
    public void DialogAnsweredCancelChangesNothing()
    {
        Start();
        ExampleHost.CorrectLinks(Data, WebDialogResult.Cancel);

        // After Cancel, no REF application gets an ID and the single detail keeps its loaded name.
        Assert.All(ExampleHost.Rows<MBBankFeedApplication>().Where(a => a.RefNbr.StartsWith("REF")), a => Assert.Null(a.ApplicationID));
        Assert.Equal("Old name", ExampleHost.Rows<MBBankFeedApplicationDetail>().Single().AccountName);
    }

    [Fact]
    public void ReportsWhenTheGatewayHasNoApplicationsForTheSite()
    {
        // The gateway data has no applications for this serial number, and it is set before Start
        // so the host starts with it.
        Data.SerialNumber = "ALV-999999";
        Start();

        Assert.Equal("No applications found in Bank Feed Gateway for this site", ExampleHost.CorrectLinks(Data, WebDialogResult.OK));
    }

    [Fact]
    public void ScreenOpensWithInstructionsAndEditableUserColumns()
    {
        Start();
        // The graph is built directly and its extension taken, so the view and the dialog are as
        // the screen opens them.
        var screen = PXGraph.CreateInstance<MBBankFeedApplicationListProcess>().GetExtension<MBBankFeedApplicationListProcessExt>();
        var rows = screen.UnlinkedApplications.Select().RowCast<MBBankFeedApplication>().ToList();

        Assert.StartsWith("If feed is a Bank Account", screen.UnlinkedApplicationsDialog.Current.Instructions);
        Assert.Equal(7, rows.Count);
        // Every unlinked row must allow both user columns to be edited.
        Assert.All(rows, r => Assert.True(ExampleHost.Editable<MBBankFeedApplicationExt.usrAccountNumber>(r) && ExampleHost.Editable<MBBankFeedApplicationExt.usrFourDigits>(r)));
    }
}
