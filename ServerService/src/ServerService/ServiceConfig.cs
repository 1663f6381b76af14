/*
 * Exposes the application configuration store as async settings calls and saves application
 * preferences into the database. Each get and set wraps a synchronous ApplicationConfiguration
 * call in Task.Run so the caller's thread is not blocked. Saving preferences walks every
 * subsection of the supplied configuration. For each one it merges the incoming values with the
 * string properties already stored, writes them through SetProperty, reloads the global
 * configuration instance and saves its custom data.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Services;
using Gizmo.Shared;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using static System.Reflection.Metadata.BlobBuilder;

namespace ServerService
{
    public partial class Service : ISettingsService
    {
        public string GetConfigFilePath() =>
            ApplicationConfiguration.GetFilePath();

        public async Task<Dictionary<string, string>> GetConfigAsync()
        {
            return await Task.Run(() =>
            {
                return ApplicationConfiguration.GetConfiguration();
            });
        }

        public async Task SetConfigAsync(Dictionary<string, string> pairs)
        {

            await Task.Run(() =>
            {
                ApplicationConfiguration.SetConfiguration(pairs);
            });
        }

        public async Task SetConfigValueAsync(string key, string value)
        {
            await Task.Run(() =>
            {
                ApplicationConfiguration.SetValue(key, value);
            });
        }

        public async Task<string> GetConfigValueAsync(string key)
        {
            return await Task.Run(() =>
             {
                 // Keys that ApplicationConfiguration marks as encrypted go through the decrypting
                 // reader; any other key returns the stored value as is.
                 if (ApplicationConfiguration.IsEncryptedKey(key))
                     return ApplicationConfiguration.ReadEncreaptedValue(key);
                 return ApplicationConfiguration.GetValue(key);
             });
        }

        public async Task SaveApplicationPreferenceAsync(Gizmo.Server.ApplicationConfiguration applicationPreferences)
        {
            // The lambda is async, so Task.Run returns the inner task and the await waits for all
            // the database writes, not just for the lambda to start.
            await Task.Run(async () =>
            {
                var data = applicationPreferences as Gizmo.Shared.IPropertyContainer;
                var results = new List<ItemProperty<string>>();
                // Each subsection's key, cast to int, is the OwnerId under which its string
                // properties are stored.
                foreach (var item in data.Get<Section.Subsection>().EnumValues)
                {
                    using (var dc = GetDbNonProxyContext())
                    {
                        var _results = await dc.ItemPropertyString.Where(i => i.OwnerId == (int)item.Key).ToListAsync();
                        results.Clear();
                        if (_results != null)
                        {
                            // The list is shared across subsections and cleared for each one,
                            // so a subsection with no stored rows starts from an empty list.
                            results.AddRange(_results);
                            foreach (var value in item.Value.EnumValues)
                            {
                                // A name that already has stored rows gets every such row's value
                                // overwritten; a new name gets a new row under the same OwnerId.
                                // Example: stored {A=1} with incoming {A=2, B=3} gives rows A=2
                                // and B=3.
                                if (results.FirstOrDefault(p => p.Name == value.Name) != null)
                                    results.Where(p => p.Name.Equals(value.Name)).ToList()
                                                                                .ForEach(i => i.Value = value.Value);
                                else
                                    results.Add(new ItemProperty<string>()
                                    {
                                        OwnerId = (int)item.Key,
                                        Name = value.Name,
                                        Value = value.Value
                                    });

                            }
                        }
                    }

                    await SetProperty<string, string>((int)item.Key, item.Value.EnumValues.Select(x => x.Name), results);

                    // The reload and the custom data save sit inside the loop, so they run once
                    // after each subsection is written.
                    Gizmo.Server.ApplicationConfiguration.Instance.Update();
                    var customData = Gizmo.Server.ApplicationConfiguration.Instance.Get<Gizmo.Server.ApplicationConfiguration.Section.CustomData>().EnumValues;
                    await SaveCustomData(customData);
                }
            });
        }
    }
}
