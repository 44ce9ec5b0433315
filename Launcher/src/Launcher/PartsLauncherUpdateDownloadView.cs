/*
 * Downloads a single file from a URL into the temp directory with the shared downloader, shows
 * progress on a slider, and can open the saved file afterwards. OnUpdate returns true while the
 * download runs and false once it has failed or finished; GetErrorCode tells those two cases
 * apart.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

using Bellaro.Launcher.Parts;

namespace Bellaro.Launcher
{
public class PartsLauncherUpdateDownloadView : MonoBehaviour
{
	[SerializeField]
	private PartsSlider _slider;

	private FileDownloader _fileDownloader;
	
	private string _localPath;

	public void Init(FileDownloader fileDownloader)
	{
		_fileDownloader = fileDownloader;
	}

	public void Setup(string url)
	{
		_slider.SetValue(0);
		// The local name is the last segment of the URL, so a URL ending in /setup.msi is saved as
		// setup.msi in the temp directory.
		_localPath = Path.Combine(GameManager.Instance.TempDirectoryPath, Path.GetFileName(url));

		var downloadInfoList = new List<DownloadInfo>()
		{
			new DownloadInfo()
			{
				Url = url,
				LocalPath = _localPath,
			}
		};

		BellaroLogger.LogWarning($"LauncherDownload{Environment.NewLine}url:{url}{Environment.NewLine}localPath:{_localPath}");
		_fileDownloader.Run(downloadInfoList);
	}

	public bool OnUpdate()
	{
		if (_fileDownloader.IsError())
		{
			return false;
		}

		if (_fileDownloader.IsFinished() == false)
		{
			var progress = _fileDownloader.GetProgress();
			_slider.SetValue(progress);
			return true;
		}

		// The slider is forced to full on completion, since the last polled progress may be below
		// 1.
		_slider.SetValue(1);
		return false;
	}

	public ErrorCode GetErrorCode()
	{
		return _fileDownloader.GetErrorCode();
	}

	public void OpenInstaller()
	{
		Application.OpenURL(_localPath);
	}
}
}
