/*
 * Defines the states an update check can report, ordered by stage: checking the local and
 * downloaded version information, then an installer path and a patch-file path, each with found,
 * progress, checksum, success, failure and exception states. Only None has an explicit value, so
 * every later member is numbered by its position, and inserting or reordering members changes the
 * numbers of all members after it.
 */
namespace AutoUpdateLibrary
{
	/// <summary>
	/// 検知された更新の状態
	/// </summary>
	public enum UpdateStatus
	{
		/// <summary>None</summary>
		None = 0,

		/// <summary>ローカルVersion情報のチェック失敗</summary>
		LocalVersionFileCheckFailed,
		/// <summary>アップデート予定Version情報のダウンロード失敗</summary>
		UpdateVersionFileDownloadFailed,
		/// <summary>アップデート予定Version情報のチェック失敗</summary>
		UpdateVersionFileCheckFailed,

		/// <summary>
		/// Version comparison succeeded, reached after the three version-file failure states;
		/// implicitly numbered 4 (None is 0, then 1, 2, 3 for the failures above).
		/// </summary>
		VersionFilesCompareSucceeded,

		/// <summary>インストーラが見つかった</summary>
		AppInstallerWasFound,

		/// <summary>インストーラのダウンロード進行中</summary>
		AppInstallerDownloadProgressed,

		/// <summary>インストーラのチェックサム値計算進行中</summary>
		AppInstallerChecksumProgressed,

		/// <summary>インストーラのダウンロード失敗</summary>
		AppInstallerDownloadFailed,

		/// <summary>インストーラのダウンロード成功</summary>
		AppInstallerDownloadSucceeded,

		/// <summary>アプリケーションのインストール成功</summary>
		AppInstallSucceeded,

		/// <summary>アプリケーションのインストール失敗</summary>
		AppInstallFailed,

		/// <summary>パッチファイルが見つかった</summary>
		PatchFilesWasFound,

		/// <summary>パッチファイルのダウンロード進行中</summary>
		PatchFileDownloadProgressed,

		/// <summary>パッチファイルのチェックサム値計算進行中</summary>
		PatchFileChecksumProgressed,

		/// <summary>Patchファイルのダウンロード失敗</summary>
		PatchFileDownloadFailed,

		/// <summary>Patchファイルのダウンロード成功</summary>
		PatchFilesDownloadSucceeded,

		/// <summary>Patchファイルのダウンロード中に例外が発生した</summary>
		PatchFilesDownloadExceptionOccurred,

		/// <summary>パッチファイルの適用進行中</summary>
		PatchFileApplyProgressed,

		/// <summary>Patchファイルの適用失敗</summary>
		PatchFileApplyFailed,

		/// <summary>Patchファイルの適用成功</summary>
		PatchFilesApplySucceeded,

		/// <summary>Patchファイルの適用中に例外が発生した</summary>
		PatchFilesApplyExceptionOccurred,
	}
}
