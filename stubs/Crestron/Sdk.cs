// Stand-in for the driver side of Crestron's driver SDK (Crestron.DeviceDrivers.SDK), which no
// registry serves: the entry point the host loads, what it passes in, and the data-driven setup
// (steps and items the host shows, the apply call, the errors it shows beside the items).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>The class the host finds in a driver assembly and asks for a driver instance.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>What the host passes when it creates a driver instance.</summary>
    public class DriverControllerCreationArgs
    {
    }

    /// <summary>The driver assembly's resources, found from the creation arguments.</summary>
    public class DriverImplementationResources
    {
        private DriverImplementationResources(DriverControllerCreationArgs args, Type driverType)
        {
            Args = args;
            DriverType = driverType;
        }

        public DriverControllerCreationArgs Args { get; }

        public Type DriverType { get; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            return new DriverImplementationResources(args, driverType);
        }
    }

    /// <summary>Item id to message (a message key), shown beside that item.</summary>
    public class ConfigurationItemErrors : ConcurrentDictionary<string, string>
    {
    }

    public class ConfigurationStep
    {
        public string Id { get; set; }
        public string LearnMoreUrl { get; set; }
    }

    public class ConfigurationItem
    {
        public string StepId { get; set; }
        public string Id { get; set; }
        public string Label { get; set; }
        public DriverEntityValue? DefaultValue { get; set; }
        /// <summary>The value the field shows.</summary>
        public DriverEntityValue? Value { get; set; }
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationStep> Steps { get; } = new List<ConfigurationStep>();
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    /// <summary>The controller's arguments: the definition it shows.</summary>
    public class DataDrivenConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    /// <summary>The setup the host shows: the definition, the apply call, and the errors it shows.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply, DeviceCreation }

        protected DataDrivenConfigurationController(DataDrivenConfigurationArgs args)
        {
            Definition = args.Definition;
        }

        public ConfigurationDefinition Definition { get; }

        /// <summary>The errors the last apply returned; the driver may change them later.</summary>
        public ConfigurationItemErrors Errors { get; private set; }

        /// <summary>The host applies a step's values; null means nothing to show.</summary>
        public ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            var errors = Apply(action, stepId, values);
            if (errors != null)
                Errors = errors;
            return errors;
        }

        protected abstract ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);
    }

    /// <summary>A controller that hands the apply call to a delegate.</summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyItems apply;

        /// <param name="check">A check before the apply; this driver passes none.</param>
        /// <param name="applied">Told after the apply; this driver passes none.</param>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationArgs args, ApplyItems apply,
            Func<string, ConfigurationItemErrors> check, Action<string> applied) : base(args)
        {
            this.apply = apply;
        }

        protected override ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values) => apply(action, stepId, values);
    }
}
