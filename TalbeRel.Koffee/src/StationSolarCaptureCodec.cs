/*
 * Saves and loads a StationSolarCapture as a single KOFFEE_SOLAR_CAPTURE child of a ConfigNode.
 * Version "1" is a plain radiometer capture, and version "2" adds the radiation-pressure fields.
 * Read returns true with a null capture when no node exists, and false for a malformed, duplicated
 * or mismatched node. Otherwise it rebuilds the capture through the validating constructors. Write
 * replaces any existing node and writes doubles in round-trip form, so the exact comparisons in
 * Read hold after a reload.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TalbeRel.Koffee {
    internal static class StationSolarCaptureCodec {
        internal const string NodeName = "KOFFEE_SOLAR_CAPTURE";
        /// <summary>
        /// Every one of these keys must appear exactly once, in either version.
        /// </summary>
        static readonly string[] Keys = {
            "version",
            "runId",
            "ut",
            "body",
            "bodyDisplayName",
            "situation",
            "part",
            "partId",
            "flux",
            "directSunlight",
            "lidOpen",
            "source"
        };
        /// <summary>
        /// These keys must each appear exactly once in version 2, and none may appear in version 1.
        /// </summary>
        static readonly string[] PressureKeys = {
            "opticalModel",
            "lightTest",
            "lightSpeed",
            "star",
            "incidenceCosine",
            "absorbingPa",
            "reflectingPa"
        };

        internal static bool Read(
            ConfigNode parent,
            Guid runId,
            double startUT,
            out StationSolarCapture capture
        ) {
            capture = null;
            ConfigNode[] nodes = parent.GetNodes(NodeName);
            // No node means no capture, which is a valid state.
            if (nodes.Length == 0) {
                return true;
            }
            // More than one node is treated as corrupt rather than choosing between them.
            if (nodes.Length != 1) {
                return false;
            }
            ConfigNode saved = nodes[0];
            // "2" selects the radiation-pressure layout. Any version other than "1" or "2" fails
            // the checks below.
            bool radiationPressure = saved.GetValue("version") == "2";
            // The part name, lidOpen text ("NotApplicable" or "True") and source depend on the
            // version. The run id must be 32 hex digits ("N") equal to runId, the ut must equal
            // startUT exactly, and flux and partId must parse invariantly.
            if (Keys.Any(k => saved.GetValues(k).Length != 1)
                || (!radiationPressure
                    && saved.GetValue("version") != "1")
                || saved.GetValue("part")
                   != (radiationPressure
                ? StationRadiationPressure.Equipment
                : StationSolarCapture.Equipment)
                || !bool.TryParse(
                    saved.GetValue("directSunlight"),
                    out bool direct
                )
                || saved.GetValue("lidOpen")
                   != (radiationPressure ? "NotApplicable" : "True")
                || !Guid.TryParseExact(
                    saved.GetValue("runId"),
                    "N",
                    out Guid savedRun
                )
                || savedRun != runId
                || !double.TryParse(
                    saved.GetValue("ut"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double ut
                )
                || ut != startUT
                || !double.TryParse(
                    saved.GetValue("flux"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double flux
                )
                || !uint.TryParse(
                    saved.GetValue("partId"),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out uint partId
                )) {
                return false;
            }
            StationRadiationPressure pressure = null;
            if (radiationPressure) {
                // lightSpeed is compared as text, matching what Write produces from LightSpeed
                // with the invariant culture.
                if (PressureKeys.Any(k => saved.GetValues(k).Length != 1)
                    || saved.GetValue("opticalModel")
                       != StationRadiationPressure.Model
                    || saved.GetValue("lightTest")
                       != StationRadiationPressure.LightTest
                    || saved.GetValue("lightSpeed")
                       != "299792458"
                    || !double.TryParse(
                        saved.GetValue("absorbingPa"),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double absorbing
                    ) || !double.TryParse(
                        saved.GetValue("reflectingPa"),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double reflecting
                    ) || !double.TryParse(
                        saved.GetValue("incidenceCosine"),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double cosine
                    )) {
                    return false;
                }
                // The constructor's exact-doubling and range checks become a false result instead
                // of an exception.
                try {
                    pressure = new StationRadiationPressure(
                        absorbing,
                        reflecting,
                        saved.GetValue("star"),
                        cosine
                    );
                } catch (ArgumentException) {
                    return false;
                }
            } else if (PressureKeys.Any(k => saved.HasValue(k))) {
                // A version 1 node that carries any pressure key is rejected.
                return false;
            }
            // The capture constructor repeats its own checks, including situation, source,
            // positive flux and MatchesFlux. Any failure becomes false.
            try {
                capture = new StationSolarCapture(
                    savedRun,
                    ut,
                    saved.GetValue("body"),
                    saved.GetValue("bodyDisplayName"),
                    saved.GetValue("situation"),
                    partId,
                    flux,
                    saved.GetValue("source"),
                    direct,
                    pressure
                );
                return true;
            } catch (ArgumentException) {
                return false;
            }
        }

        internal static void Write(
            ConfigNode parent,
            StationSolarCapture capture
        ) {
            // Removing first keeps at most one node. A null capture simply clears any saved one.
            parent.RemoveNodes(NodeName);
            if (capture == null) {
                return;
            }
            ConfigNode saved = parent.AddNode(NodeName);
            saved.AddValue(
                "version",
                capture.RadiationPressure == null ? "1" : "2"
            );
            saved.AddValue("source", capture.Source);
            // "N" writes 32 hex digits without hyphens, the form TryParseExact expects.
            saved.AddValue("runId", capture.RunId.ToString("N"));
            // Round-trip "R" formatting lets Read parse back exactly StartUT for its equality
            // check.
            saved.AddValue(
                "ut",
                capture.UT.ToString(
                    "R",
                    CultureInfo.InvariantCulture
                )
            );
            saved.AddValue("body", capture.Body);
            saved.AddValue("bodyDisplayName", capture.BodyDisplayName);
            saved.AddValue("situation", capture.Situation);
            saved.AddValue("part", capture.EquipmentName);
            saved.AddValue(
                "partId",
                capture.PartId.ToString(CultureInfo.InvariantCulture)
            );
            saved.AddValue(
                "flux",
                capture.Flux.ToString(
                    "R",
                    CultureInfo.InvariantCulture
                )
            );
            // bool.ToString writes "True" or "False", which bool.TryParse reads back.
            saved.AddValue(
                "directSunlight",
                capture.StockDirectSunlight.ToString()
            );
            saved.AddValue(
                "lidOpen",
                capture.RadiationPressure == null
                    ? "True"
                    : "NotApplicable"
            );
            var pressure = capture.RadiationPressure;
            if (pressure == null) {
                return;
            }
            saved.AddValue(
                "opticalModel",
                StationRadiationPressure.Model
            );
            saved.AddValue(
                "lightTest",
                StationRadiationPressure.LightTest
            );
            // With the invariant culture this writes "299792458", the exact text Read requires.
            saved.AddValue(
                "lightSpeed",
                StationRadiationPressure.LightSpeed.ToString(
                    CultureInfo.InvariantCulture
                )
            );
            saved.AddValue("star", pressure.Star);
            saved.AddValue(
                "incidenceCosine",
                pressure.IncidenceCosine.ToString(
                    "R",
                    CultureInfo.InvariantCulture
                )
            );
            // Writing flux and absorbing in round-trip form means flux / c recomputes the
            // identical value on load, so MatchesFlux and the exact doubling check still pass.
            saved.AddValue(
                "absorbingPa",
                pressure.AbsorbingPa.ToString(
                    "R",
                    CultureInfo.InvariantCulture
                )
            );
            saved.AddValue(
                "reflectingPa",
                pressure.ReflectingPa.ToString(
                    "R",
                    CultureInfo.InvariantCulture
                )
            );
        }
    }
}
