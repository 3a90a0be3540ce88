using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Station experiments on a loaded vessel, run from the host on tests/Koffee.Tests/Data/Station/readings.sfs
    /// (a station in low orbit with reading devices, a base landed on Kerbin, a lab on an orbit from 100 to 400 km).</summary>
    public class StationExperimentTests
    {
        const string Load = "load tests/Koffee.Tests/Data/Station/readings.sfs\n";
        const string Station = Load + "focus Koffee Station\nevent KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\n";

        static string Assign(string part, string seat) =>
            $"field {part} ModuleKoffeeExperiment scientistCandidate {seat}\nevent {part} ModuleKoffeeExperiment AssignScientist\n";
        static string Start(string part) => $"event {part} ModuleKoffeeExperiment StartExperiment\n";

        /// <summary>The part menu line of a module of the part, from the output of one "print vessel".</summary>
        static string Menu(string printed, string part, string module = "ModuleKoffeeExperiment")
        {
            var lines = printed.Split('\n');
            int i = Array.FindIndex(lines, l => l.StartsWith("  " + part + " "));
            Assert.True(i >= 0, part + " not printed");
            return lines.Skip(i + 1).TakeWhile(l => l.StartsWith("    ")).FirstOrDefault(l => l.StartsWith("    " + module + ":")) ?? "";
        }
        static string[] Messages(KoffeeHostRun.Result run) => run.Lines.Where(l => l.StartsWith("[message] ")).Select(l => l.Substring(10)).ToArray();
        static double Progress(string menu) => double.Parse(Regex.Match(menu, @"#Koffee_Manager_Progress: ([0-9.]+) %").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        static string Animation(string save, string part) =>
            Regex.Match(File.ReadAllText(save), "name = " + part + @"\n(?:.*\n)*?\s*name = ModuleAnimateGeneric\n(?:.*\n)*?\s*animTime = (\S+)").Groups[1].Value;

        [Fact]
        public void ScientistIsAssignedFromTheLabAndCleared()
        {
            var run = KoffeeHostRun.Run(Station + Assign("KoffeeCrystalGrowth", "400002:Bob Kerman")
                + "field KoffeeThermometryDevice ModuleKoffeeExperiment scientistCandidate 400002:Bob Kerman\n"
                + Assign("KoffeeThermometryDevice", "400021:Lisa Kerman") + "print vessel\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment ReleaseScientist\nprint vessel\n"
                + Start("KoffeeThermometryDevice") + "event KoffeeThermometryDevice ModuleKoffeeExperiment ReleaseScientist\n");
            // A scientist busy with one container is not offered for another.
            Assert.Contains("[fail] not offered for scientistCandidate: 400002:Bob Kerman", run.Output);
            var assigned = run.Output.Split("> print vessel")[1];
            Assert.Contains("#Koffee_Manager_Scientist: Bob Kerman", Menu(assigned, "KoffeeCrystalGrowth"));
            Assert.Contains("#Koffee_Manager_Scientist: Lisa Kerman", Menu(assigned, "KoffeeThermometryDevice"));
            Assert.Contains("[ReleaseScientist: #Koffee_Station_Clear]", Menu(assigned, "KoffeeCrystalGrowth"));
            var cleared = run.Output.Split("> print vessel")[2];
            Assert.Contains("#Koffee_Manager_Scientist: #Koffee_Manager_None", Menu(cleared, "KoffeeCrystalGrowth"));
            Assert.Contains("#Koffee_Manager_Pause: #Koffee_Station_Pause_NoScientistAssigned", Menu(cleared, "KoffeeCrystalGrowth"));
            // A started run keeps its scientist.
            Assert.Equal(new[] { "#Koffee_Station_Error_ClearAfterStart" }, Messages(run));
        }

        [Fact]
        public void RefusedStartSaysWhyAndAReadyRunStarts()
        {
            var run = KoffeeHostRun.Run(Load + "focus Kerbin Base\n"
                + "event KoffeePressureDevice ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeePressureDevice")
                + "event KoffeePressureDevice ModuleKoffeeExperiment ReleaseScientist\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\n"
                + "event KoffeeThermometryDevice ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeeThermometryDevice")
                + "event KoffeeThermometryDevice ModuleKoffeeExperiment ReleaseScientist\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeeCrystalGrowth")
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment ReleaseScientist\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager ToggleManager\n"
                + "event KoffeePressureDevice ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeePressureDevice")
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager ToggleManager\n" + Start("KoffeePressureDevice") + "print vessel\n");
            // No engineer, no thermometer aboard, landed without the surface upgrade, the manager switched off.
            Assert.Equal(new[] { "#Koffee_Station_Pause_NoEngineerAssigned", "#Koffee_Station_Pause_MissingEquipment(Koffee Hull Thermometer)",
                "#Koffee_Station_Pause_WrongSituation", "#Koffee_Station_Pause_ManagerOff" }, Messages(run));
            var menu = Menu(run.After("print vessel"), "KoffeePressureDevice");
            Assert.Contains("#Koffee_Experiment_Status: #Koffee_Experiment_Status_Running", menu);
            Assert.Contains("#Koffee_Environment_Surface: Kerbin / Grasslands", menu);
        }
    }
}
