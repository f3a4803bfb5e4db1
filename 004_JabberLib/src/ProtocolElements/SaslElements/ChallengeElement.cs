/*
 * Reads a SASL challenge from an element's text. The text is Base64-decoded into a UTF-8 string
 * when it has at least two characters, and ChallengeData returns the result.
 */
using System;
using System.Text;

namespace renvevio.JabberLib.ProtocolElements.SaslElements
{
    internal class ChallengeElement
    {
        private readonly string challengeData;

        //===========================================================================
        public ChallengeElement(Element element)
        {
            this.challengeData = element.Value;
            // Null, empty and single-character values skip decoding and are kept exactly as
            // received.
            if (!string.IsNullOrEmpty(this.challengeData) && this.challengeData.Length > 1)
            {
                challengeData =
                    Encoding.UTF8.GetString(Convert.FromBase64String(this.challengeData));
            }
        }

        //===========================================================================
        public string ChallengeData
        {
            get { return challengeData; }
        }
    }
}
