using System;
using System.Collections.Generic;

namespace eltarix
{
	public enum ConflictResolutionType
	{
		Abort,
		Overwrite,
		ChangeAisUrl
	}

	public enum PlanResultType
	{
		Planned,
		ConflictsUnresolved,
		Aborted
	}

	public interface IRestoreUserInteraction
	{
		/// <summary>
		/// Vrati null, chce-li uzivatel obnovit vsechny AIS databaze v archivu,
		/// nebo Dbid zvolene databaze.
		/// </summary>
		Nullable<Guid> ChooseRestoreScope(IList<ArchiveAisEntry> availableAisDatabases);

		/// <summary>
		/// Potvrzeni planu pred zahajenim obnovy: true = proved obnovu, false = zrus.
		/// </summary>
		bool ConfirmPlan(IList<RestorePlanItem> plan);

		/// <summary>
		/// In the GUI, decisions come from ConflictViewModel.ToResolution and are gathered into the
		/// request by source database name.
		/// </summary>
		ConflictResolution ResolveAisConflict(RestoreConflict conflict);
	}

	public enum RestoreAction
	{
		Create,
		ReplaceSameDbid,
		ReplaceConflicting
	}

	public interface IRestoreProgress
	{
		void BeginPhase(string caption);

		/// <summary>
		/// In the GUI the value is shown as ProgressPercent, and a successful finish sets it to
		/// 100.
		/// </summary>
		void Report(int percent);

		void Message(string text);

		void EndPhase();
	}
}
