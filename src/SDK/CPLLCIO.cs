using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Builds the setup definition the host shows (steps, learn-more links, items), keeps the applied
    /// values and the errors shown beside the items. Messages stay keys: no text file is written.
    /// </summary>
    public class CPLLCIO
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>Item id to the message key shown when that item is in error.</summary>
        private readonly Dictionary<string, string> errorKeys = new Dictionary<string, string>();

        /// <summary>The resources would hold the messages' texts; here the keys are shown as they are.</summary>
        public CPLLCIO(DriverControllerCreationArgs creationArgs, DriverImplementationResources resources)
        {
        }

        public DataDrivenConfigurationArgs Args { get; } = new DataDrivenConfigurationArgs();

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        /// <summary>One instance for the driver's life, so the host sees later changes.</summary>
        public ConfigurationItemErrors Errors { get; } = new ConfigurationItemErrors();

        private ConfigurationItem item(string id) => Args.Definition.Items.FirstOrDefault(i => i.Id == id);

        public void addStep(string name)
        {
            onConsole?.Invoke("CPLLCIO.addStep " + name);
            Args.Definition.Steps.Add(new ConfigurationStep { Id = name });
        }

        /// <summary>A learn-more link on the last step.</summary>
        public void addLM(string url)
        {
            Args.Definition.Steps.Last().LearnMoreUrl = url;
        }

        public void addString(string id, string label, string value)
        {
            onConsole?.Invoke("CPLLCIO.addString " + id);
            Args.Definition.Items.Add(new ConfigurationItem
            {
                StepId = Args.Definition.Steps.LastOrDefault()?.Id,
                Id = id,
                Label = label,
                DefaultValue = new DriverEntityValue(value),
            });
        }

        public void errorsOn(string messageKey, string itemId)
        {
            errorKeys[itemId] = messageKey;
        }

        /// <summary>Completes the items: a label for each, and the default as the value shown.</summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (var each in items)
            {
                each.Label ??= each.Id;
                each.Value ??= each.DefaultValue;
            }
        }

        /// <summary>The applied value, else the default.</summary>
        public string getString(string id)
        {
            var found = item(id);
            return (found?.Value ?? found?.DefaultValue)?.ToString();
        }

        /// <summary>Stores applied values; an item they re-apply loses its error, an unknown one gets one.</summary>
        internal void apply(IDictionary<string, DriverEntityValue?> values)
        {
            foreach (var value in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                Errors.TryRemove(value.Key, out _);
                var found = item(value.Key);
                if (found == null)
                    Errors[value.Key] = "msgUnknownItem";
                else
                    found.Value = value.Value;
            }
        }

        /// <summary>Shows the error tied to the item by errorsOn; its key when it was not shown yet.</summary>
        internal string setError(string itemId)
        {
            return errorKeys.TryGetValue(itemId, out var key) && Errors.TryAdd(itemId, key) ? key : null;
        }

        /// <summary>Whether there was an error to clear.</summary>
        internal bool clearError(string itemId) => Errors.TryRemove(itemId, out _);
    }
}
