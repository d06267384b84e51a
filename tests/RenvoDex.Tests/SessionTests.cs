/*
 * These tests drive BkuController end to end. Start gets a session id and a cmdurl, then fetches
 * command batches from a BkuServer that TestApp.Session reaches through a loopback proxy. Every
 * body the controller posts is kept as a JObject. posted[0] is the opening post, and posted[n]
 * carries the responses to batch n. Dialog tests register the window handler first and start the
 * session without awaiting it, because the controller waits inside the dialog. They then find the
 * dialog, click or close it, and only then await the result.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RenvoDex.Controllers;
using static RenvoDex.Tests.TestApp;

namespace RenvoDex.Tests;

// One test per job, through BkuController and the commands as the program joins them.
public class SessionTests
{
    /// <summary>
    /// The page the controller redirects to when a session ends through an error or a refused
    /// cmdurl, as the tests below expect.
    /// </summary>
    const string Vendor = "https://www.certvendor.example";

    [Fact]
    public async Task Version_answers_the_version_json()
    {
        // Version is called directly with no HttpContext. Its result must be an OkObjectResult
        // whose Value is a JSON string.
        var result = await new BkuController(NullLogger<BkuController>.Instance).Version();
        Assert.Equal("SolviDor Client", (string?)JObject.Parse((string)Assert.IsType<OkObjectResult>(result).Value!)["client"]);
    }

    [Fact]
    public async Task Session_reads_the_card_and_ends_in_the_redirect()
    {
        // Used in the slot selection command and again to find this card among the reported slots.
        int slot = FirstSlot();
        // Four batches give four posts: the opening one plus one answer to each of the first three
        // batches. The fourth batch carries redirectUrl and ends the session without another post.
        var (result, posted) = await Session(
            Batch("{\"type\":12}", $"{{\"type\":13,\"slotId\":{slot}}}", "{\"type\":8,\"keyId\":0}", "{\"type\":9}", "{\"type\":11}"),
            Batch("{\"type\":5}", "{\"type\":6,\"apdus\":[{\"apdu\":\"00A4000C023F00\",\"expectedSW\":\"9000\"},{\"apdu\":\"00A4000C022F02\"},{\"apdu\":\"00B0000000\"}]}", "{\"type\":15}"),
            Batch("{\"type\":14}", "{\"type\":10}"),
            Batch("{\"type\":4,\"redirectUrl\":\"https://www.certvendor.example/done\"}"));

        // The redirect target comes from the redirectUrl of the last batch, not from Vendor.
        Assert.Equal("https://www.certvendor.example/done", Url(result));
        Assert.Equal(new[] { 0, 0, 0, 0 }, posted.Select(p => (int)p["statusCode"]!));
        // The responses to the first batch, listed in the order of its commands.
        var cards = posted[1]["responses"]!;
        // The first response lists all slots. Only the entry with our slotId is compared below.
        var card = cards[0]!["slots"]!.First(s => (int)s["slotId"]! == slot);
        // One response per command, with the same type and order as sent.
        Assert.Equal(new[] { 12, 13, 8, 9, 11 }, cards.Select(r => (int)r["type"]!));
        Assert.NotNull(X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)cards[2]!["certificate"]!)));
        Assert.NotEmpty((string)cards[3]!["idLink"]!);
        // The type 11 response repeats the chipId that the slot list reports for the selected
        // card.
        Assert.Equal((string)card["chipId"]!, (string)cards[4]!["chipId"]!);
        var apdus = posted[2]["responses"]!;
        Assert.StartsWith("3B", (string)apdus[0]!["atr"]!);
        // The result of the third APDU in the list equals that card's chipId.
        Assert.Equal((string)card["chipId"]!, (string)apdus[1]!["results"]![2]!["result"]!);
        Assert.Equal(new[] { 5, 6, 15 }, apdus.Select(r => (int)r["type"]!));
        Assert.Equal(new[] { 14, 10 }, posted[3]["responses"]!.Select(r => (int)r["type"]!));
    }

    [AvaloniaFact]
    public async Task Sign_without_a_selected_card_asks_for_one_and_signs_in_BrowserViewer()
    {
        // Two hashes, so the check covers one signature per item, in the same order.
        byte[][] hashes = [SHA256.HashData("document"u8.ToArray()), SHA256.HashData("second document"u8.ToArray())];
        // The handler must be registered before Session starts, so the dialog opening is caught.
        // Disposing it stops the recording.
        var opened = Opened(out var handler);
        using (handler)
        {
            // Not awaited here: the controller blocks in the dialogs until the test handles them
            // below.
            var session = Session(
                Batch($"{{\"type\":7,\"keyId\":0,\"toBeSignedB64\":[\"{string.Join("\",\"", hashes.Select(Convert.ToBase64String))}\"],\"refUrl\":[\"https://www.certvendor.example/doc\"]}}"),
                Batch("{\"type\":3}"));
            // WaitFor polls every 20 ms, up to 500 times (about 10 s), for a visible window of
            // this type.
            var select = await WaitFor<SelectCardsDlg>(opened);
            // The last card; with a single card this is also the first.
            select.lbCards.SelectedIndex = select.Cards.Count - 1;
            Click(select.btnSelect);
            Click((await WaitFor<BrowserViewer>(opened)).btnSign);
            var (result, posted) = await session;

            // The closing type 3 batch ends the session with a plain OkResult rather than a
            // redirect.
            Assert.IsType<OkResult>(result);
            var sign = posted[1]["responses"]![0]!;
            var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)sign["signingCert"]!));
            var signatures = sign["signatureB64"]!.Select(s => Convert.FromBase64String((string)s!)).ToList();
            Assert.Equal(hashes.Length, signatures.Count);
            // Each signature must verify against its own hash under the certificate's ECDSA key. A
            // certificate without an ECDSA key makes the null-forgiving call throw.
            Assert.All(hashes.Zip(signatures), hs => Assert.True(cert.GetECDsaPublicKey()!.VerifyHash(hs.First, hs.Second)));
        }
    }

    [AvaloniaFact]
    public async Task Sign_with_the_advanced_key_gives_no_qualified_signature()
    {
        var opened = Opened(out var handler);
        using (handler)
        {
            // The slot is selected first, so only BrowserViewer opens. keyId 1 replaces keyId 0.
            var session = Session(
                Batch($"{{\"type\":13,\"slotId\":{FirstSlot()}}}", "{\"type\":7,\"keyId\":1,\"toBeSignedB64\":[\"AAAA\"],\"refUrl\":[\"https://www.certvendor.example/doc\"]}"),
                Batch("{\"type\":3}"));
            Click((await WaitFor<BrowserViewer>(opened)).btnSign);
            var (_, posted) = await session;

            // The failure is reported as statusCode 4 with this message, and no signature response
            // is included.
            Assert.Equal((4, "Sign failed"), ((int)posted[1]["statusCode"]!, (string)posted[1]["errorMsg"]!));
            Assert.DoesNotContain(posted[1]["responses"]!, r => (int)r["type"]! == 7);
        }
    }

    [AvaloniaTheory]
    [InlineData(false, "Signer card not found")]
    [InlineData(true, "Sign failed")]
    public async Task Closing_a_sign_dialog_answers_an_error(bool cardSelected, string error)
    {
        var opened = Opened(out var handler);
        using (handler)
        {
            // Without a slot selection, the sign command opens SelectCardsDlg. Closing it gives
            // "Signer card not found". With a card selected, BrowserViewer opens, and closing it
            // gives "Sign failed".
            string select = cardSelected ? $"{{\"type\":13,\"slotId\":{FirstSlot()}}}" : "{\"type\":10}";
            var session = Session(
                Batch(select, "{\"type\":7,\"keyId\":0,\"toBeSignedB64\":[\"AAAA\"],\"refUrl\":[\"https://www.certvendor.example/doc\"]}"),
                Batch("{\"type\":3}"));
            if (cardSelected)
                (await WaitFor<BrowserViewer>(opened)).Close();
            else
                (await WaitFor<SelectCardsDlg>(opened)).Close();
            var (_, posted) = await session;

            Assert.Equal(4, (int)posted[1]["statusCode"]!);
            Assert.Equal(error, (string)posted[1]["errorMsg"]!);
        }
    }

    [Theory]
    [InlineData("/sydera/start?cmdurl=http://127.0.0.1:1/bku")]
    [InlineData("/sydera/start?sessionid=s")]
    public async Task Start_without_sessionid_or_cmdurl_is_400(string path)
    {
        // Goes through real ASP.NET routing, so the query binding of sessionid and cmdurl is what
        // is tested.
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddControllers().AddApplicationPart(typeof(BkuController).Assembly);
        await using var app = builder.Build();
        app.MapControllers();
        // Port 0 lets the system pick a free port. After StartAsync, Urls yields the bound
        // address.
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        Assert.Equal(400, (int)(await client.GetAsync(path)).StatusCode);
    }

    [Theory]
    [InlineData("https://evil.example/doc")]
    [InlineData("https://www.certvendor.example.evil.example/doc")]
    [InlineData("https://evilcertvendor.example/doc")]
    public async Task RefUrl_outside_the_whitelist_answers_statusCode_5(string refUrl)
    {
        // A plain Theory with no dialog handling: the refusal is expected without any window being
        // dealt with. The cases are another host, the whitelisted name with more labels appended,
        // and a name that only ends like the whitelisted one.
        var (_, posted) = await Session(
            Batch($"{{\"type\":13,\"slotId\":{FirstSlot()}}}", $"{{\"type\":7,\"toBeSignedB64\":[\"AAAA\"],\"refUrl\":[\"{refUrl}\"]}}"),
            Batch("{\"type\":3}"));
        Assert.Equal(5, (int)posted[1]["statusCode"]!);
    }

    [AvaloniaFact]
    public async Task Sign_with_no_refUrl_answers_statusCode_5()
    {
        var opened = Opened(out var handler);
        using (handler)
        {
            var session = Session(
                Batch($"{{\"type\":13,\"slotId\":{FirstSlot()}}}", "{\"type\":7,\"toBeSignedB64\":[\"AAAA\"],\"refUrl\":[]}"),
                Batch("{\"type\":3}"));
            // Closes any BrowserViewer that shows up, every 20 ms, until the session finishes. The
            // test does not assume whether a viewer opens at all.
            while (!session.IsCompleted)
            {
                opened.OfType<BrowserViewer>().FirstOrDefault(w => w.IsVisible)?.Close();
                await Task.Delay(20);
            }
            var (_, posted) = await session;
            Assert.Equal(5, (int)posted[1]["statusCode"]!);
        }
    }

    [Theory]
    [InlineData("http://evil.example/bku")]
    [InlineData("http://test1.certvendor.example.evil.example/bku")]
    [InlineData("http://www.certvendor.example@evil.example/bku")]
    public async Task A_cmdurl_outside_the_whitelist_gets_nothing_posted(string cmdurl)
    {
        // In the third case the host is evil.example, and the whitelisted name is only user info.
        // In each case not even the opening post is made.
        var (result, posted) = await SessionAt(cmdurl, Batch("{\"type\":3}"));
        Assert.Empty(posted);
        Assert.Equal(Vendor, Url(result));
    }

    [Fact]
    public async Task A_server_answering_an_error_redirects_to_the_vendor_page()
    {
        // The only reply here is the text 500 instead of a Batch.
        var (result, _) = await Session("500");
        Assert.Equal(Vendor, Url(result));
    }

    [Theory]
    [InlineData(4, 0, false)]
    [InlineData(3, 3, true)]
    public async Task More_than_three_failures_in_a_row_end_the_session(int failures, int failuresAfterSuccess, bool stopped)
    {
        string bad = Batch("{\"type\":99}");
        // The bad batches carry an unknown command type. For (4,0) the sequence is bad×4, good,
        // end, and the session stops at the fourth failure with a redirect. For (3,3) it is bad×3,
        // good, bad×3, end. The count restarts after the success, so the type 3 batch is reached
        // and gives OkResult.
        var batches = Enumerable.Repeat(bad, failures).Append(Batch("{\"type\":10}")).Concat(Enumerable.Repeat(bad, failuresAfterSuccess)).Append(Batch("{\"type\":3}"));
        var (result, posted) = await Session(batches.ToArray());
        if (stopped)
            Assert.IsType<OkResult>(result);
        else
            Assert.Equal(Vendor, Url(result));
        // In both cases the final post answers a bad batch with statusCode 6.
        Assert.Equal(6, (int)posted.Last()["statusCode"]!);
    }
}
