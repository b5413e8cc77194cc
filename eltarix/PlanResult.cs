using System.Collections.Generic;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Result of the restore planning.
    /// </summary>
    public class PlanResult
    {
        //--------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="PlanResult"/> class.
        /// </summary>
        /// <param name="resultType">Type of the result.</param>
        /// <param name="plan">The plan, if planning suceeded.</param>
        /// <param name="conflicts">The list of unresolved conflicts, if result type is <see cref="PlanResultType.ConflictsUnresolved"/>.</param>
        private PlanResult( PlanResultType resultType, IList<RestorePlanItem> plan, IList<RestoreConflict> conflicts )
        {
            this.ResultType = resultType;
            this.Plan = plan;
            // Conflicts is never null, so callers can test Count without a null check; Plan stays
            // null unless the result is Planned.
            this.Conflicts = conflicts ?? new List<RestoreConflict>();
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the list of conflicts, if result type is <see cref="PlanResultType.ConflictsUnresolved"/>.
        /// </summary>
        /// <value>
        /// The conflicts.
        /// </value>
        public IList<RestoreConflict> Conflicts { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the plan for databases to be restored if conflicts are resolved.
        /// </summary>
        /// <value>
        /// The plan.
        /// </value>
        public IList<RestorePlanItem> Plan { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the result type.
        /// </summary>
        /// <value>
        /// The type of the result.
        /// </value>
        public PlanResultType ResultType { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Creates an aborted planning result.
        /// </summary>
        /// <returns>An aborted planning result.</returns>
        public static PlanResult Aborted()
        {
            return new PlanResult( PlanResultType.Aborted, null, null );
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Creates a successfully completed planning result.
        /// </summary>
        /// <param name="plan">The relative steps to be completed.</param>
        /// <returns>A planning result.</returns>
        public static PlanResult Planned( IList<RestorePlanItem> plan )
        {
            return new PlanResult( PlanResultType.Planned, plan, null );
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Creates a result of planning with unresolved conflicts.
        /// </summary>
        /// <param name="conflicts">The unresolved conflicts.</param>
        /// <returns>A planning result.</returns>
        public static PlanResult Unresolved( IList<RestoreConflict> conflicts )
        {
            // Plan stays null here; the caller sets ConflictResolutions and runs BuildPlan again.
            return new PlanResult( PlanResultType.ConflictsUnresolved, null, conflicts );
        }
    }
}
