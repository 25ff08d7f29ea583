using System;
using System.Runtime.CompilerServices;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The one line a connection deliverable's success message carries: the
    /// model's recorded execution standard. EN 1090-2 carries the execution
    /// class when one is recorded; AISC 303 carries no class. Unrecorded
    /// models get the obdedor_project_standards hint.
    /// </summary>
    internal static class ExecutionStandardAdvice
    {
        /// <summary>The composed sentence, pure for tests.</summary>
        public static string Compose(ProjectStandardsDto standards)
        {
            // A null standards object falls through to default, so standards is not null in the
            // En1090 branch.
            switch (standards?.ExecutionStandard)
            {
                case ExecutionStandards.En1090:
                    return string.IsNullOrWhiteSpace(standards.ExecutionClass)
                        ? "Project execution standard: EN 1090-2, no execution class recorded (the engineer decides it; obdedor_project_standards set records it). Read tekla://knowledge/drawings-en-iso for what the drawings show."
                        : "Project execution standard: EN 1090-2, " + standards.ExecutionClass + ". State the execution class in the drawing notes. Read tekla://knowledge/drawings-en-iso for what the drawings show.";
                case ExecutionStandards.Aisc303:
                    return "Project execution standard: AISC 303. Check the drawing settings (units, mark conventions) against it; tekla://knowledge/drawings-aisc says what the drawings show.";
                default:
                    return "No execution standard is recorded for this project; obdedor_project_standards action=get may suggest one from the model.";
            }
        }

        /// <summary>Live read from the open model: null when any part of the
        /// reading throws.</summary>
        public static string For(TeklaModelService modelService, ConnectionLibrarySettings settings)
        {
            // Any failure, including failure to reach the model, yields null, so the success
            // message simply leaves the line out.
            try { return Compose(ReadStandards(modelService, settings)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Kept as its own non-inlined method so the reading code is in a separate frame from For.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ProjectStandardsDto ReadStandards(TeklaModelService modelService, ConnectionLibrarySettings settings)
            => modelService.Execute("execution standard advice", model => ProjectStandardsOperations.LoadFor(model, settings));
    }
}
