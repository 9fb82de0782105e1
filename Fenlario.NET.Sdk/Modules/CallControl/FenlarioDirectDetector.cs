using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Modules.CallControl
{
    /// <summary>
    /// Helper class used to detect if Fenlario direct in installed on client machine 
    /// </summary>
    internal class FenlarioDirectDetector : IFenlarioDirectDetector
    {
        /// <summary>
        /// Only the ready events of this API are used; the first ready event decides the
        /// installation answer.
        /// </summary>
        private readonly IApi api;

        /// <summary>
        /// The constructor only stores the API; nothing is subscribed until a caller subscribes to
        /// the confirmation.
        /// </summary>
        public FenlarioDirectDetector(IApi api)
        {
            this.api = api;
        }

        /// <summary>
        /// Emits one true/false value 
        /// </summary>
        public IObservable<bool> FenlarioDirectInstallationConfirmation =>
            api.ReadyEvents.Select(r => r.FenlarioDirectInstalled).Take(1);


        /// <summary>
        /// Returns true if Fenlario Direct (for partner key) is installed - false if not
        /// </summary>
        public async Task<bool> IsFenlarioDirectInstalled() => 
            await FenlarioDirectInstallationConfirmation.FirstAsync();
    }
}
