/*
 * Drives a three-round J-PAKE exchange through the BouncyCastle participant and carries each round
 * in a compact binary form. GetFirstPayload makes round 1. Every payload from the peer then goes
 * to GetNextPayload, which picks the round from the participant's own state, so peer payloads must
 * arrive in order. Once the peer's round 3 has been checked, GetSymmetricKey turns the shared
 * keying material into a key.
 */
using Org.BouncyCastle.Crypto.Agreement.JPake;
using Org.BouncyCastle.Math;
using System.IO;
using System.Security.Cryptography;

namespace Midanix.Plus.Security
{
    /// <summary>
    /// One side of a J-PAKE exchange on the PIN. Payloads are the participant id followed by
    /// counted lists of big integers.
    /// </summary>
    public class JPAKEManager
    {
        private readonly JPakeParticipant participant;
        /// <summary>
        /// Set when the peer's round 2 is validated; the round 3 check and GetSymmetricKey both
        /// depend on it.
        /// </summary>
        private BigInteger keyingMaterial;

        public JPAKEManager(string participantId, string password)
        {
            participant = new JPakeParticipant(participantId, password.ToCharArray());
        }

        public byte[] GetFirstPayload()
        {
            var round1 = participant.CreateRound1PayloadToSend();
            // Gx1 and Gx2 each go as a one-element list, so every value on the wire sits in a
            // counted list and the reader takes element 0.
            return ToBytes(round1.ParticipantId, new[] { round1.Gx1 }, new[] { round1.Gx2 },
                round1.KnowledgeProofForX1, round1.KnowledgeProofForX2);
        }

        /// <summary>
        /// Takes the peer's round 1 and gives round 2, takes its round 2 and gives the key
        /// confirmation, then takes its confirmation and gives null. A confirmation that does not
        /// check out (another password) throws.
        /// </summary>
        public byte[] GetNextPayload(byte[] payload)
        {
            using (var reader = new BinaryReader(new MemoryStream(payload)))
            {
                string participantId = reader.ReadString();
                if (participant.State < JPakeParticipant.STATE_ROUND_1_VALIDATED)
                {
                    // C# evaluates arguments left to right, so the four reads take the lists in
                    // the order GetFirstPayload wrote them: Gx1, Gx2, then the proofs for x1 and
                    // x2.
                    participant.ValidateRound1PayloadReceived(new JPakeRound1Payload(participantId,
                        ReadValues(reader)[0], ReadValues(reader)[0], ReadValues(reader), ReadValues(reader)));
                    var round2 = participant.CreateRound2PayloadToSend();
                    return ToBytes(round2.ParticipantId, new[] { round2.A }, round2.KnowledgeProofForX2s);
                }
                if (participant.State < JPakeParticipant.STATE_ROUND_2_VALIDATED)
                {
                    participant.ValidateRound2PayloadReceived(new JPakeRound2Payload(participantId,
                        ReadValues(reader)[0], ReadValues(reader)));
                    keyingMaterial = participant.CalculateKeyingMaterial();
                    var round3 = participant.CreateRound3PayloadToSend(keyingMaterial);
                    return ToBytes(round3.ParticipantId, new[] { round3.MacTag });
                }
                participant.ValidateRound3PayloadReceived(new JPakeRound3Payload(participantId, ReadValues(reader)[0]), keyingMaterial);
                return null;
            }
        }

        public byte[] GetSymmetricKey()
        {
            using (var sha = SHA256.Create())
            {
                // ToByteArrayUnsigned leaves out any sign byte, and SHA-256 gives 32 bytes, the
                // size of an AES-256 key.
                return sha.ComputeHash(keyingMaterial.ToByteArrayUnsigned());
            }
        }

        private static byte[] ToBytes(string participantId, params BigInteger[][] lists)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(participantId);
                foreach (var list in lists)
                {
                    writer.Write(list.Length);
                    foreach (var value in list)
                    {
                        // Two's complement with a sign byte when needed, which ReadValues reads
                        // back to the same value: 128 goes as the two bytes 0x00 0x80.
                        byte[] bytes = value.ToByteArray();
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static BigInteger[] ReadValues(BinaryReader reader)
        {
            // Mirrors ToBytes: a 4-byte count, then for each value a 4-byte length and its bytes.
            // A payload cut short throws from ReadInt32.
            var values = new BigInteger[reader.ReadInt32()];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new BigInteger(reader.ReadBytes(reader.ReadInt32()));
            }
            return values;
        }
    }
}
