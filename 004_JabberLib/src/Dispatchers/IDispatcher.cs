namespace renvevio.JabberLib.Dispatchers
{
    /// <summary>
    /// Interface implemented by all Dispatchers in JabberLib.
    /// </summary>
    public interface IDispatcher
    {
        /// <summary>
        /// Run once, before any form of dispatching occurs.
        /// </summary>
        void Initialize();
        /// <summary>
        /// Dispatches an incoming Element.
        /// </summary>
        /// <param name="element">Element to dispatch.</param>
        /// <returns>
        /// True if the Element was successfully handled by this Dispatcher; otherwise, false.
        /// </returns>
        bool DispatchElement(renvevio.JabberLib.ProtocolElements.Element element);
    }
}
