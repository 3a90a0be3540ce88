/*
 * Supplies the part-info title and text for an experiment configuration, using device wording or
 * container wording depending on the hardware model.
 */
using KSP.Localization;

namespace TalbeRel.Koffee
{
    public sealed class ModuleKoffeeExperimentConfiguration : PartModule
    {
        private const string Device = "TalbeRel/Koffee/Parts/Experiments_Device_ED-01/Experiment_Device_ED01";
        [KSPField] public string hardwareModel = "";
        public override string GetModuleDisplayName()
        {
            return Localizer.Format("#Koffee_Selector_ConfigurationTitle");
        }
        public override string GetInfo()
        {
            // Only an exact match of hardwareModel with Device gets the device wording; any other
            // value, empty included, gets the container wording.
            return Localizer.Format(
                "#Koffee_Selector_ConfigurationInfo",
                Localizer.Format(hardwareModel == Device
                    ? "#Koffee_Selector_DeviceFormat"
                    : "#Koffee_Selector_ContainerFormat"));
        }
    }
}
