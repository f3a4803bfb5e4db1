/*
 * Reads the server's stream:features element into three results: the SASL mechanism names, whether
 * resource binding is offered, and whether a session must be established. Unknown feature children
 * are ignored, so each property keeps its default when its feature is absent.
 */
using System.Collections.Generic;

namespace renvevio.JabberLib.ProtocolElements
{
    /// <summary>
    /// Represents the stream:features element the server advertises.
    /// </summary>
    public class FeaturesElement
    {
        private readonly List<string> mechanisms = new List<string>();
        private readonly bool bindingSupported;
        private readonly bool sessionRequired;

        //===========================================================================
        public FeaturesElement(Element element)
        {
            foreach (Element feature in element.Children)
            {
                switch (feature.Name)
                {
                    case "mechanisms":
                        foreach (Element mechanism in feature.Children)
                        {
                            // Each mechanism child's text is one name, e.g. PLAIN, kept in the
                            // server's order.
                            this.mechanisms.Add(mechanism.Value);
                        }
                        break;
                    case "bind":
                        this.bindingSupported = true;
                        break;
                    case "session":
                        // a session marked <optional/> is not required
                        this.sessionRequired = !feature.Children.Exists(c => c.Name == "optional");
                        break;
                }
            }
        }

        //===========================================================================
        public List<string> SupportedSASLMechanisms
        {
            get { return this.mechanisms; }
        }

        //===========================================================================
        public bool IsBindingSupported
        {
            get { return this.bindingSupported; }
        }

        //===========================================================================
        public bool IsSessionRequired
        {
            get { return this.sessionRequired; }
        }
    }
}
