/*
 * Covers the pairing code. A J-PAKE exchange between two JPAKEManagers must yield one shared key
 * only when the PINs match. SecureManager's QR text must carry the device name, the current mobile
 * random and two seeds whose SHA-256 hash is the temporary key.
 */
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Properties;
using Midanix.Plus.Security;
using System;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// Drives two JPAKEManagers in the order PasswordCheck does: the responder sends round 1
        /// first, the initiator answers with its round 1 and so on, and each side ends on null.
        /// </summary>
        [Theory]
        [InlineData("4711", true)]
        [InlineData("4712", false)]
        public void PasswordCheckPeersAgreeOnlyOnTheSamePin(string responderPin, bool agree)
        {
            // The initiator always uses 4711, so the responder's 4712 case is a PIN mismatch.
            var initiator = new JPAKEManager("initiator-id", "4711");
            var responder = new JPAKEManager("responder-id", responderPin);

            byte[] responderRound1 = responder.GetFirstPayload();
            byte[] initiatorRound1 = initiator.GetFirstPayload();
            // Each GetNextPayload consumes the other side's previous payload, so the calls must
            // come in this order.
            byte[] initiatorRound2 = initiator.GetNextPayload(responderRound1);
            byte[] responderRound2 = responder.GetNextPayload(initiatorRound1);
            // The third payload from each side is built from the other side's round 2 and serves
            // as its confirmation.
            byte[] initiatorConfirm = initiator.GetNextPayload(responderRound2);
            byte[] responderConfirm = responder.GetNextPayload(initiatorRound2);

            if (agree)
            {
                // With equal PINs, each side's last step returns null to end the exchange, and
                // both sides hold the same key.
                Assert.Null(initiator.GetNextPayload(responderConfirm));
                Assert.Null(responder.GetNextPayload(initiatorConfirm));
                Assert.Equal(initiator.GetSymmetricKey(), responder.GetSymmetricKey());
            }
            else
            {
                // With different PINs, processing the other side's confirmation throws on both
                // sides.
                Assert.ThrowsAny<Exception>(() => initiator.GetNextPayload(responderConfirm));
                Assert.ThrowsAny<Exception>(() => responder.GetNextPayload(initiatorConfirm));
            }
        }

        [Fact]
        public void QrTextGivesThePhoneTheRandomAndTheSeedsOfTheTempKey()
        {
            // FirstRun off keeps Configuration's first-run setup (Windows profile folders) out;
            // both values stay in memory.
            Settings.Default.FirstRun = false;
            Settings.Default.Name = "Test PC";
            var manager = new SecureManager(new LocalDevice(new Configuration()));

            // The loop runs twice and calls UpdateQR between passes, so the second pass checks a
            // regenerated QR.
            for (int i = 0; i < 2; i++, manager.UpdateQR())
            {
                // Every character is XORed with 43 to get the text back; the lines are then split
                // at their first colon into key and value.
                string text = new string(manager.CurrentQR.Select(c => (char)(c ^ 43)).ToArray());
                var fields = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToDictionary(l => l.Substring(0, l.IndexOf(':')), l => l.Substring(l.IndexOf(':') + 1));
                // The seeds s1 and s2 are base64-decoded and joined in that order, and the SHA-256
                // of the joined bytes must equal GetTempKey.
                byte[] seeds = Convert.FromBase64String(fields["s1"]).Concat(Convert.FromBase64String(fields["s2"])).ToArray();

                Assert.Equal("2", fields["v"]);
                Assert.Equal("Test PC", fields["n"]);
                Assert.Equal(manager.CurrentMobileRandom, fields["r"]);
                Assert.Equal(SHA256.Create().ComputeHash(seeds), manager.GetTempKey());
            }
        }
    }
}
