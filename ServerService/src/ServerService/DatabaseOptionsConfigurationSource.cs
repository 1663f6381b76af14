using Microsoft.Extensions.Options;

using Microsoft.Extensions.Configuration;

using System;
using System.Collections.Generic;
using System.Threading;

namespace ServerService
{
    /// <summary>
    /// Puts the options kept in the database into the configuration, each under the section its options
    /// class names, so the options bound to those sections see them; reloads when the store changes.
    /// </summary>
    public sealed class DatabaseOptionsConfigurationSource : ConfigurationProvider, IConfigurationSource
    {
        private IOptionsStoreService _store;

        public IConfigurationProvider Build(IConfigurationBuilder builder) => this;

        /// <summary>
        /// Reads the options from the store now and whenever it reports a change.
        /// </summary>
        public void UseSource(IOptionsStoreService store)
        {
            if (_store != null)
                _store.Changed -= OnStoreChanged;

            _store = store ?? throw new ArgumentNullException(nameof(store));
            _store.Changed += OnStoreChanged;

            Reload();
        }

        private void OnStoreChanged(object sender, EventArgs e) => Reload();

        private void Reload()
        {
            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var pack in _store.ReadAllAsync(CancellationToken.None).GetAwaiter().GetResult())
            {
                if (string.IsNullOrWhiteSpace(pack.Section))
                    continue;

                foreach (var value in pack.ValueStore)
                {
                    if (value.Value.Existed)
                        data[ConfigurationPath.Combine(pack.Section, value.Key.ValuePropertyName)] = value.Value.Value;
                }
            }

            Data = data;
            OnReload();
        }
    }
}
