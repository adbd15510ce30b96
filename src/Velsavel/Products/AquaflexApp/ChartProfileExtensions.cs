/*
 * Copies a chart's sensor and static traces from the app's chart models into the ChartProfile's
 * own trace records, so the chart's lines can be stored with it.
 */
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Models;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// Stores a chart's traces in its ChartProfile.
    /// </summary>
    public static class ChartProfileExtensions
    {
        public static void AddAquaflexSensorTrace(this ChartProfile profile, SensorChartTrace trace)
        {
            // Id is read through trace.Profile, so a trace built without a SensorProfile throws
            // NullReferenceException here.
            profile.AddSensorTrace(new ChartProfileTrace
            {
                Id = trace.Profile.Id,
                Uid = trace.Uid,
                DataIndex = trace.DataIndex,
                Colour = trace.Colour
            });
        }

        public static void AddAquaflexStaticTrace(this ChartProfile profile, StaticChartTrace trace)
        {
            profile.AddStaticTrace(new ChartProfileStaticTrace
            {
                Name = trace.Name,
                YValue = trace.YValue,
                Colour = trace.Colour
            });
        }
    }
}
