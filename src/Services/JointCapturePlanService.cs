using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using TeklaMcpServer.Models;
using TS = Tekla.Structures;

namespace TeklaMcpServer.Services
{
    // The Tekla model read of a captured joint: the joint, its frame input,
    // the primary and secondary members, what was not captured, the notes,
    // how many extra records were collected and the extra plan marks.
    internal sealed record JointCapture(
        CapturedJoint Joint,
        JointFrameInput Frame,
        LibraryMember Primary,
        LibraryMember Secondary,
        IReadOnlyList<string> NotCaptured,
        IReadOnlyList<string> Notes,
        int Collected,
        IReadOnlyList<PlanExtra> Others = null);

    // The subject a joint plan is built for. Of derives the frame from the
    // input; Others holds the extra plan marks, set separately when needed.
    internal sealed record JointPlanTarget(
        JointFrameInput Input,
        JointFrame Frame,
        string JoinedBy,
        bool Unchecked = false)
    {
        /// <summary>
        /// Not a positional parameter, so Of never sets it and it stays null unless given in an
        /// object initializer; with-expressions copy it along with the other members.
        /// </summary>
        public IReadOnlyList<PlanExtra> Others { get; init; }

        /// <summary>
        /// The frame is always computed from the input, so Input and Frame cannot disagree for
        /// targets built here.
        /// </summary>
        public static JointPlanTarget Of(JointFrameInput input, string joinedBy, bool @unchecked = false)
        {
            return new JointPlanTarget(input, JointFrame.From(input), joinedBy, @unchecked);
        }
    }
}
