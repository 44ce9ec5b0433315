/*
 * Runs the app download screen as a state machine that the owner polls each frame through
 * OnUpdate. Init wires the buttons once, and Setup resets the views and waits for the start
 * button, which switches to DownloadApp. On the next update the chosen root path is applied, each
 * entry's local path is resolved and checked against the app directory, folders are created, the
 * local catalog is deleted and the shared downloader is started. Later updates poll the downloader
 * for errors, progress and completion. OnUpdate returns false once Finish or Retry is reached, and
 * IsRetry tells the owner which one it was.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

using Bellaro.Share.Utils;

namespace Bellaro.Launcher
{
public class AppDownloadViewController : MonoBehaviour
{
	/// <summary>
	/// Finish and Retry make OnUpdate return false. Error keeps it returning true, so the error
	/// view stays up until the user picks retry or repair.
	/// </summary>
	private enum State
	{
		None,
		InputWait,
		DownloadApp,
		DownloadAppWait,
		Finish,
		Error,
		Retry,
	}

	[SerializeField]
	private PartsAppDownloadTopView _topView;

	[SerializeField]
	private PartsAppDownloadView _downloadView;

	/// <summary>
	/// エラー画面
	/// </summary>
	[SerializeField]
	private PartsDownloadErrorView _errorView;

	[SerializeField]
	private PartsRepairConfirmView _repairConfirmView;

	private State _state;

	private FileDownloader _fileDownloader;

	/// <summary>
	/// Entries are rewritten in place by ProcessDownloadApp, each LocalPath becoming the combined
	/// absolute path; the caller holds the same list and sees the change.
	/// </summary>
	private List<DownloadInfo> _downloadInfoList;
	private long _downloadSize;

	private Timer _timer;

	public void Init(FileDownloader fileDownloader)
	{
		_fileDownloader = fileDownloader;
		_timer = new Timer();

		_topView.Init();
		_topView.SetCallbackStartButton(OnDownloadButton);

		// Retry only sets the state; the owner then sees OnUpdate return false with IsRetry true.
		_errorView.SetCallbackRetryButton(() => 
		{
			ChangeState(State.Retry);
		});

		// The confirmation view's own repair button goes to the callback given through
		// SetCallbackRepairButton, and its cancel button returns here.
		_errorView.SetCallbackRepairButton(() =>
		{
			_errorView.gameObject.SetActive(false);
			_repairConfirmView.Setup();
			_repairConfirmView.gameObject.SetActive(true);
		});

		_repairConfirmView.SetCallbackCancelButton(() =>
		{
			_repairConfirmView.gameObject.SetActive(false);
			_errorView.gameObject.SetActive(true);
		});
	}

	public void SetCallbackRepairButton(Action callback)
	{
		_repairConfirmView.SetCallbackRepairButton(callback);
	}

	/// <summary>
	/// Must follow Init. The state passes through None so the log reads None &gt; InputWait; no
	/// work happens until the start button is pressed.
	/// </summary>
	public void Setup(List<DownloadInfo> downloadInfoList, string version, long downloadSize)
	{
		_state = State.None;

		_downloadInfoList = downloadInfoList;
		_downloadSize = downloadSize;

		_topView.Setup(version, downloadSize);
		_topView.gameObject.SetActive(true);

		_downloadView.SetTitle(version);
		_downloadView.gameObject.SetActive(false);

		_errorView.gameObject.SetActive(false);
		_repairConfirmView.gameObject.SetActive(false);

		ChangeState(State.InputWait);
	}

	public bool OnUpdate()
	{
		switch (_state)
		{
			case State.DownloadApp:
				ProcessDownloadApp();
				break;
			case State.DownloadAppWait:
				ProcessDownloadAppWait();
				break;
			case State.Finish:
			case State.Retry:
				return false;
		}
		return true;
	}

	public bool IsRetry()
	{
		return _state == State.Retry;
	}

	private void OnDownloadButton()
	{
		_topView.gameObject.SetActive(false);
		_errorView.gameObject.SetActive(false);

		// Starting the timer here means the elapsed time used for the estimate also includes the
		// path preparation frame.
		_timer.Start();
		_downloadView.Setup(_downloadSize, 0, 0);
		_downloadView.gameObject.SetActive(true);
		ChangeState(State.DownloadApp);
	}

	private void ChangeState(State state)
	{
		BellaroLogger.Log($"{_state} > {state}");
		_state = state;
	}

	private void ProcessDownloadApp()
	{
		// The path from the top view is applied before AppDirectoryPath is read, so every
		// directory below depends on it.
		GameManager.Instance.SetAppRootPath(_topView.GetInputAppRootPath());

		try
		{
			var appDirectoryPath = GameManager.Instance.AppDirectoryPath;
			BellaroLogger.LogWarning($"appDirectoryPath:{appDirectoryPath}");
			Directory.CreateDirectory(appDirectoryPath);

			var directoryNameSet = new HashSet<string>();
			// Any entry whose combined path escapes the app directory (for example a LocalPath of
			// ..\x) aborts the whole preparation; it is reported as FileDownloadException.
			foreach (var downloadInfo in _downloadInfoList)
			{
				var localPath = Path.Combine(appDirectoryPath, downloadInfo.LocalPath);
				if (IsInsideDirectory(appDirectoryPath, localPath) == false)
				{
					throw new InvalidDataException($"LocalPath is outside of app directory:{downloadInfo.LocalPath}");
				}
				downloadInfo.LocalPath = localPath;
				directoryNameSet.Add(Path.GetDirectoryName(downloadInfo.LocalPath));
			}
			// The set removes duplicates, so each parent directory is checked only once.
			foreach (var directoryName in directoryNameSet)
			{
				var path = Path.Combine(appDirectoryPath, directoryName);

				if (Directory.Exists(path) == false)
				{
					Directory.CreateDirectory(path);
				}
			}
			// The old catalog is removed before downloading; MoveDownloadCatalogFile puts the
			// downloaded one in place only after IsFinished.
			if (File.Exists(GameManager.Instance.LocalCatalogPath))
			{
				File.Delete(GameManager.Instance.LocalCatalogPath);
			}
		}
		catch (UnauthorizedAccessException exception)
		{
			// Permission failures get their own error code; any other exception, including the
			// containment check, maps to FileDownloadException.
			BellaroLogger.LogError(exception.ToString());
			SetError(ErrorCode.FileDownloadUnauthorizedAccessException);
			return;
		}
		catch (Exception exception)
		{
			BellaroLogger.LogError(exception.ToString());
			SetError(ErrorCode.FileDownloadException);
			return;
		}

		_fileDownloader.Run(_downloadInfoList);

		ChangeState(State.DownloadAppWait);
	}

	private void ProcessDownloadAppWait()
	{
		if (_fileDownloader.IsError())
		{
			SetError(_fileDownloader.GetErrorCode());
			return;
		}

		var progress = _fileDownloader.GetProgress();

		var elapsedTime = _timer.GetElapsedTime();
		var estimatedTime = 0.0f;
		if (progress > 0)
		{
			// Worked example: progress 0.25 and elapsed 60 give (4 × 60) − 60 = 180, plus 30 =
			// 210, which SetTime shows as 3. Progress 0 leaves 0, so the time label is hidden.
			estimatedTime = ((1.0f / progress) * elapsedTime) - elapsedTime;
			estimatedTime += 30;
		}
		_downloadView.Setup(_downloadSize, progress, estimatedTime);

		// Progress is drawn before the finished check, so the final frame still shows the last
		// value.
		if (_fileDownloader.IsFinished() == false)
		{
			return;
		}

		GameManager.Instance.MoveDownloadCatalogFile();

		ChangeState(State.Finish);
	}

	/// <summary>
	/// Both paths go through GetFullPath, which resolves .. segments. The base gets a trailing
	/// separator so that a sibling such as C:\App2 does not match a base of C:\App. Case is
	/// ignored.
	/// </summary>
	private static bool IsInsideDirectory(string baseDirectory, string path)
	{
		var basePath = Path.GetFullPath(baseDirectory);
		if (basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) == false
			&& basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()) == false)
		{
			basePath += Path.DirectorySeparatorChar;
		}
		var fullPath = Path.GetFullPath(path);
		return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The state stays at Error, where OnUpdate keeps returning true; only the error view's buttons
	/// move it on.
	/// </summary>
	private void SetError(ErrorCode errorCode)
	{
		_downloadView.gameObject.SetActive(false);
		_errorView.SetErrorCode(errorCode);
		_errorView.gameObject.SetActive(true);
		ChangeState(State.Error);
	}
}
}
