/*
 * Checks small rule helpers on their own, with almost no UI: parsing trial status and choosing a
 * launch offer, drawing icons so that open shapes stay open, sniffing and validating message
 * images and text, and how the client's ExecuteAsync wrapper behaves when no server answers. Each
 * test builds its input inline and checks either the returned value or the key carried by
 * MessageUploadException.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void TrialStatusParsesAndPicksTheLaunchOffer()
        {
            // Null input returns the shared Empty instance itself, so callers can compare by
            // reference, and Empty offers nothing.
            Assert.Same(TrialStatus.Empty, TrialStatus.Parse(null));
            Assert.Same(TrialStatus.Empty, TrialStatus.FromResponse(null));
            Assert.Null(TrialStatus.Empty.LaunchOffer(false));

            var status = TrialStatus.Parse(JObject.Parse(
                "{offers:[{lookupKey:'d7',kind:'DAYS',days:7},{lookupKey:'p50',kind:'POINTS',points:50,forMembers:true}]}"));
            Assert.Null(status.Active);
            // With no active trial, a non-member gets the DAYS offer and a member gets the offer
            // flagged forMembers.
            var offer = status.LaunchOffer(false);
            Assert.Equal("d7", offer.LookupKey);
            Assert.True(offer.IsDays);
            Assert.Equal(7, offer.Days);
            var member = status.LaunchOffer(true);
            Assert.Equal("p50", member.LookupKey);
            Assert.False(member.IsDays);
            Assert.Equal(50, member.Points);

            var running = TrialStatus.Parse(JObject.Parse(
                "{active:{kind:'POINTS',expiresAt:'2030-01-01T00:00:00Z'},offers:[{lookupKey:'d7',kind:'DAYS',days:7}]}"));
            Assert.True(running.Active.IsPoints);
            Assert.Equal("2030-01-01T00:00:00Z", running.Active.ExpiresAt);
            // An active trial means no launch offer is picked at all.
            Assert.Null(running.LaunchOffer(false));
            // A member gets no offer when none is flagged forMembers, even though a DAYS offer
            // exists.
            Assert.Null(TrialStatus.Parse(JObject.Parse("{offers:[{lookupKey:'d7',kind:'DAYS',days:7}]}")).LaunchOffer(true));
        }

        [Fact]
        public void IconsLeaveOpenStrokesOpenAndOutlinesHollow()
        {
            // A new Bitmap starts fully transparent, so an alpha of 0 at a point means the icon
            // left that pixel untouched.
            using (var bitmap = new Bitmap(96, 48))
            using (var g = Graphics.FromImage(bitmap))
            {
                SdkIcons.Draw(g, "upload", new RectangleF(0, 0, 48, 48));
                // Between the arrowhead's two ends, left of the shaft, nothing is drawn.
                Assert.Equal(0, bitmap.GetPixel(20, 20).A);
                SdkIcons.Draw(g, "star_outline", new RectangleF(48, 0, 48, 48), Color.Red);
                // The star's centre stays transparent while a point near its top tip is painted,
                // so the outline is stroked and not filled.
                Assert.Equal(0, bitmap.GetPixel(72, 26).A);
                Assert.NotEqual(0, bitmap.GetPixel(72, 6).A);
            }
        }

        [Fact]
        public void MessageRulesSniffValidateAndTrim()
        {
            // Each case passes the leading bytes of a known image format; unknown bytes and null
            // both give null instead of throwing.
            Assert.Equal("image/png", MessageRules.SniffImageMime(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0 }));
            Assert.Equal("image/jpeg", MessageRules.SniffImageMime(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }));
            Assert.Equal("image/gif", MessageRules.SniffImageMime(System.Text.Encoding.ASCII.GetBytes("GIF89a")));
            Assert.Equal("image/webp", MessageRules.SniffImageMime(System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WEBP")));
            Assert.Equal("image/bmp", MessageRules.SniffImageMime(System.Text.Encoding.ASCII.GetBytes("BM\0\0\0\0")));
            Assert.Null(MessageRules.SniffImageMime(new byte[] { 1, 2, 3, 4, 5 }));
            Assert.Null(MessageRules.SniffImageMime(null));

            // The sniffed type wins over the declared one: bytes declared as PNG that sniff as
            // JPEG are uploaded as JPEG.
            var jpeg = new MessageImageUpload("a.jpg", "image/png", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 });
            var built = MessageRules.BuildUploads(new[] { jpeg });
            Assert.Equal("image/jpeg", built[0].MimeType);
            // Four images go over the limit and are refused with the image-limit key.
            Assert.Equal("message.image_limit", Assert.Throws<MessageUploadException>(() => MessageRules.BuildUploads(new[] { jpeg, jpeg, jpeg, jpeg })).Key);
            var text = new MessageImageUpload("a.txt", "text/plain", new byte[] { 1, 2, 3, 4 });
            // Bytes that sniff as no image are rejected, whatever type is declared.
            Assert.Equal("message.image_rejected", Assert.Throws<MessageUploadException>(() => MessageRules.BuildUploads(new[] { text })).Key);

            // Whitespace at both ends is trimmed and CRLF becomes LF, so "  hi\r\nthere \n" comes
            // out as hi, a newline, then there.
            Assert.Equal("hi\nthere", MessageRules.PrepareContent("  hi\r\nthere \n"));
            Assert.Equal("contact.content_required", Assert.Throws<MessageUploadException>(() => MessageRules.PrepareContent("   ")).Key);
            // A 201-character body is already too long under these rules.
            Assert.Equal("contact.too_long", Assert.Throws<MessageUploadException>(() => MessageRules.PrepareContent(new string('x', 201))).Key);
        }

        [Fact]
        public async Task ExecuteAsyncFailsWithoutThrowingWhenNoServerAnswers()
        {
            // The server is stopped before any call, so every request below finds nothing
            // answering.
            using var host = new TestHost();
            host.Server.Stop();
            var client = host.Client;

            var result = await client.ExecuteAsync(() => client.Account.GetCaptchaAsync());
            Assert.False(result.Success);
            // Either offline or network error is accepted, because the code reported depends on
            // how the connection fails.
            Assert.Contains(result.Error.Code, new[] { ApiErrorCode.ServerOffline, ApiErrorCode.NetworkError });

            // An exception thrown inside the delegate is caught and reported as a network error
            // instead of propagating.
            var thrown = await client.ExecuteAsync(() => throw new InvalidOperationException("boom"));
            Assert.Equal(ApiErrorCode.NetworkError, thrown.Error.Code);
            // Calls outside the wrapper also report failure through their results instead of
            // throwing.
            Assert.False((await client.GetTrialStatusAsync()).IsSuccessStatusCode);
            Assert.False((await client.LogoutAsync()).Success);
        }
    }
}
