// The host's part: starts the gateway replacement, hands the services to the host stand-in, seeds the database and clicks as a user would.
using LegacyBankFeeds.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PX.Data;
using PX.Objects.CA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALNEVIK.AdvancedLive.Common.Auth;
using VALNEVIK.AdvancedLive.Core.License;
using VALNEVIK.AdvancedLive.Extensions;
using VALNEVIK.AdvancedLive.Objects.CA;
using VALNEVIK.AdvancedLive.Objects.CA.DAC;
using VALNEVIK.CR.Objects.Extensions;
using VALNEVIK.MB.LegacyBankFeeds.DAC;

/// <summary>
/// Deserialized from the JSON file named by the first argument. Database maps a record type's
/// simple class name to its rows, and Dialog maps an application's RefNbr to the values typed into
/// the dialog for that row.
/// </summary>
public class HostData
{
    public string SerialNumber { get; set; }
    public Guid? CurrentUserId { get; set; }
    public GatewayData Gateway { get; set; }
    public Dictionary<string, JArray> Database { get; set; }
    public Dictionary<string, JObject> Dialog { get; set; }
}

public static class ExampleHost
{
    public static void Main(string[] args)
    {
        // args[0] is the data file and args[1] picks the scenario: "correct-links", or anything
        // else to cancel. args[2] is the RefNbr to cancel and is needed only for that scenario.
        var data = Load(args[0]);
        using var gateway = Start(data);
        if (args[1] == "correct-links")
            Console.WriteLine(CorrectLinks(data, WebDialogResult.OK));
        else
            Console.WriteLine(Cancel(data, args[2]));
        Print<MBBankFeedApplication>();
        Print<MBBankFeedApplicationDetail>();
        Print<MBBankFeedSubscription>();
    }

    public static HostData Load(string path) => JsonConvert.DeserializeObject<HostData>(File.ReadAllText(path));

    public static WebApplication Start(HostData data)
    {
        var gateway = Gateway.Start(Environment.GetEnvironmentVariable("BankFeedGatewayUrl"), data.Gateway);
        // The provider must be set before any graph is created, because CreateInstance fills
        // [InjectDependency] properties from it at that moment. AddAdvancedLive needs the
        // IAccessTokenProvider registered here to build its gateway client.
        PXGraph.ServiceProvider = new ServiceCollection().AddAdvancedLive()
            .AddSingleton<IAccessTokenProvider, AccessTokenProvider>()
            .AddSingleton<IMYOBLicenseGetter>(new LicenseGetter(data.SerialNumber))
            .AddSingleton<ICurrentUserInformationProvider>(new CurrentUserInformationProvider(data.CurrentUserId))
            .BuildServiceProvider();
        var types = typeof(MBBankFeedApplication).Assembly.GetTypes().Concat(typeof(CashAccount).Assembly.GetTypes()).ToList();
        // Each table key must match exactly one type name across both assemblies, or Single
        // throws. Every row is turned into an instance of that type.
        PXDatabase.Load(data.Database.SelectMany(table => table.Value.Select(row => row.ToObject(types.Single(t => t.Name == table.Key)))));
        return gateway;
    }

    public static string CorrectLinks(HostData data, WebDialogResult answer)
    {
        var graph = PXGraph.CreateInstance<MBBankFeedApplicationListProcess>();
        var screen = graph.GetExtension<MBBankFeedApplicationListProcessExt>();
        Console.WriteLine(screen.UnlinkedApplicationsDialog.Current.Instructions);
        // Select raises RowSelected for each row, so the editable states printed next are whatever
        // its handlers recorded before any typed values are applied.
        foreach (var row in screen.UnlinkedApplications.Select().RowCast<MBBankFeedApplication>())
        {
            Console.WriteLine($"{row.RefNbr}: Account Number editable {Editable<MBBankFeedApplicationExt.usrAccountNumber>(row)}, Credit Card Last 4 Digits editable {Editable<MBBankFeedApplicationExt.usrFourDigits>(row)}");
            // The typed values go into the row's single extension object, so later reads of the
            // same row see them.
            if (data.Dialog.TryGetValue(row.RefNbr, out var typed))
                JsonConvert.PopulateObject(typed.ToString(), row.GetExtension<MBBankFeedApplicationExt>());
        }
        // AskExt on this view returns the preset answer, so any question asked through it is
        // answered without a user.
        screen.UnlinkedApplications.Answer = answer;
        return Press(screen.OpenPopup);
    }

    public static string Cancel(HostData data, string refNbr)
    {
        var graph = PXGraph.CreateInstance<MBBankFeedApplicationMaint>();
        var application = graph.Applications.Select().RowCast<MBBankFeedApplication>().Single(a => a.RefNbr == refNbr);
        graph.Applications.Current = application;
        var action = graph.GetExtension<MBBankFeedApplicationMaintExt>().CancelLegacyFeed;
        Console.WriteLine($"Cancel Legacy Feed enabled: {action.Enabled}");
        if (!action.Enabled)
            return "Cancel Legacy Feed is disabled";
        var outcome = Press(action);
        // The null-conditional reads print an empty status when no gateway application has this
        // ApplicationID or that application has no feed.
        Console.WriteLine("Feed status at the gateway: " + data.Gateway.Applications.FirstOrDefault(a => a.Id == application.ApplicationID)?.BankFeed?.Status);
        return outcome;
    }

    /// <summary>
    /// True only when Enabled was recorded as true and ReadOnly as false. A field with no ReadOnly
    /// entry counts as read-only, and one with no Enabled entry counts as disabled.
    /// </summary>
    public static bool Editable<F>(object row) =>
        PXUIFieldAttribute.States.GetValueOrDefault((row, typeof(F), "Enabled")) && !PXUIFieldAttribute.States.GetValueOrDefault((row, typeof(F), "ReadOnly"), true);

    /// <summary>
    /// Any exception from the action is turned into its message, so a failure prints as the result
    /// instead of ending the run.
    /// </summary>
    private static string Press(PXAction action)
    {
        try
        {
            action.Press();
            return "Completed";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    public static List<T> Rows<T>() where T : class, IBqlTable, new() =>
        new PXSelect<T>(PXGraph.CreateInstance<MBBankFeedApplicationListProcess>()).Select().RowCast<T>().ToList();

    private static void Print<T>() where T : class, IBqlTable, new()
    {
        foreach (var row in Rows<T>())
            Console.WriteLine(typeof(T).Name + " " + JsonConvert.SerializeObject(row));
    }
}
