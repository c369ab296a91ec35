using System;
using System.Diagnostics;
using System.Resources;

using BradaTro;
using BradaTro.CS;
using BradaTro.Enveloping;
using BradaTro.Exceptions;


namespace BradaTro.Logging
{
    /// <summary>
    /// Provides methods for processing of archived messages.
    /// </summary>
    public interface ILogFilter
    {
        /// <summary>
        /// Initializes the context of the filter. This method must be called after constructed.
        /// </summary>
        bool Init(string baseDir);

        /// <summary>
        /// Provides means to perform processing on a message.
        /// </summary>
        /// <param name="envelope">A Reference to a valid Envelope Object.</param>
        /// <param name="configuration">A Reference to a valid Archiving Configuration Object.</param>
        bool Process(Envelope envelope, CSArchiving configuration);


        /// <summary>
        /// Terminate all filter processes. This method should be called before disposing of the Filter object.
        /// </summary>
        void Terminate();
    }

    /// <summary>
    /// Filters implementing this variant also receive the security configuration alongside the
    /// archiving configuration.
    /// </summary>
    public interface ILogFilterSecurity : ILogFilter
    {
        /// <summary>
        /// Overloads the inherited Process, so an implementer must provide both overloads.
        /// </summary>
        bool Process(Envelope envelope, CSArchiving configArchiving, CSSecurity configSecurity);
    }
}
