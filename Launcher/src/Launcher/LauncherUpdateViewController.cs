/*
 * Runs the launcher self-update screen. The update button starts downloading an installer whose
 * URL is built from the given base URI and version, and the download view is polled each frame. On
 * success the installer is opened and the application quits. On failure the error view is shown,
 * and its button restarts the download with the same URL. OnUpdate returns nothing, so the owner
 * keeps polling it for as long as it stays in this screen.
 */
using UnityEngine;

using Bellaro.Share.Utils;


namespace Bellaro.Launcher
{
public class LauncherUpdateViewController : MonoBehaviour
{
	private enum State
	{
		None,

		/// <summary>
		/// まだ見てない画面 次はダウンロードか終了に行く予定
		/// </summary>
		InputWait,

		/// <summary>
		/// ダウンロード中
		/// </summary>
		Download,

		/// <summary>
		/// ダウンロード待ち
		/// </summary>
		DownloadWait,

		/// <summary>
		/// エラー
		/// </summary>
		Error,

		/// <summary>
		/// 終了予定のフレーム
		/// </summary>
		Finish,
	}

	/// <summary>
	/// アップデートボタン描画する画面
	/// </summary>
	[SerializeField]
	private PartsLauncherUpdateTopView _topView;

	/// <summary>
	/// ダウンロード中画面
	/// </summary>
	[SerializeField]
	private PartsLauncherUpdateDownloadView _downloadView;

	/// <summary>
	/// エラー表示
	/// </summary>
	[SerializeField]
	private PartsErrorView _errorView;

	private State _state;

	private string _url;

	public void Init(FileDownloader fileDownloader)
	{
		_downloadView.Init(fileDownloader);
	}

	public void Setup(string version, string uri)
	{
		_state = State.None;
		// The URL ends with the file name that the download view also uses as the local file name
		// in the temp directory.
		_url = uri + "/MementomoriLauncherInstaller_" + version + ".msi";

		_topView.gameObject.SetActive(true);
		_topView.SetCallbackDownloadButton(() =>
		{
			ChangeState(State.Download);
		});

		_downloadView.gameObject.SetActive(false);

		_errorView.gameObject.SetActive(false);
		// The error button goes straight back to Download, so the next frame hides the error view
		// and restarts the download.
		_errorView.SetCallbackButton(() =>
		{
			ChangeState(State.Download);
		});

		ChangeState(State.InputWait);
	}

	public void OnUpdate()
	{
		switch (_state)
		{
			case State.Download:
				ProcessDownload();
				break;
			case State.DownloadWait:
				ProcessDownloadWait();
				break;
		}
	}

	private void ChangeState(State state)
	{
		BellaroLogger.Log($"{_state} > {state}");
		_state = state;
	}

	private void ProcessDownload()
	{
		_topView.gameObject.SetActive(false);
		_errorView.gameObject.SetActive(false);
		_downloadView.Setup(_url);
		_downloadView.gameObject.SetActive(true);
		ChangeState(State.DownloadWait);
	}

	/// <summary>
	/// The download view returns true while still running; false means finished or failed, and
	/// GetErrorCode tells the two apart.
	/// </summary>
	private void ProcessDownloadWait()
	{
		if (_downloadView.OnUpdate())
		{
			return;
		}

		var errorCode = _downloadView.GetErrorCode();
		if (errorCode != ErrorCode.None)
		{
			_downloadView.gameObject.SetActive(false);
			_errorView.SetupForLauncherDownloadError(errorCode);
			_errorView.gameObject.SetActive(true);
			ChangeState(State.Error);
			return;
		}

		// Finish has no case in OnUpdate, so nothing more runs in any frame that still follows the
		// quit request.
		_downloadView.OpenInstaller();
		Application.Quit();

		ChangeState(State.Finish);
	}
}
}
