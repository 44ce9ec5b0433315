/*
 * Top panel of the app download screen. It decides whether this is a new install or an update,
 * fills in the version and size text, and exposes the install root path that the user typed or
 * picked.
 */
using UnityEngine;
using UnityEngine.UI;

using Bellaro.Share.Utils;

namespace Bellaro.Launcher
{
public class PartsAppDownloadTopView : MonoBehaviour
{
	public const string AppDownloadInfoFormat = "ver：{0}\n容量：{1}MB";

	[SerializeField]
	private Text _textNewDownload;

	[SerializeField]
	private Text _textUpdateDownload;

	[SerializeField]
	private Text _textInfo;

	[SerializeField]
	private PartsButton _buttonDownload;

	[SerializeField]
	private PartsButton _buttonSelectDirectory;

	[SerializeField]
	private InputField _inputField;
	
	public void Init()
	{
		_buttonSelectDirectory.SetCallback(OnSelectDirectoryButton);
	}
	
	public void Setup(string version, long downloadSize)
	{
		// An app directory that exists and holds at least one top-level file counts as an update.
		// In that case the folder button is hidden and the path field is read-only, so the
		// existing location is kept.
		bool isNewDownload = true;
		var directoryInfo = new System.IO.DirectoryInfo(GameManager.Instance.AppDirectoryPath);
		if (directoryInfo.Exists && directoryInfo.GetFiles().Length != 0)
		{
			isNewDownload = false;
		}
		_textNewDownload.gameObject.SetActive(isNewDownload);
		_textUpdateDownload.gameObject.SetActive(!isNewDownload);
		_buttonSelectDirectory.gameObject.SetActive(isNewDownload);
		_textInfo.text = string.Format(AppDownloadInfoFormat, version, downloadSize.ToMb());
		_inputField.text = GameManager.Instance.AppRootPath;
		_inputField.readOnly = !isNewDownload;
	}

	public void SetCallbackStartButton(System.Action callback)
	{
		_buttonDownload.SetCallback(callback);
	}
	
	private void OnSelectDirectoryButton()
	{
		var path = GameManager.Instance.AppRootPath;
		string[] paths = SFB.StandaloneFileBrowser.OpenFolderPanel("フォルダーの参照", path, false);

		// An empty result leaves the field unchanged; only the first returned path is used.
		if (paths.Length != 0)
		{
			_inputField.text = paths[0];
		}
	}

	public string GetInputAppRootPath()
	{
		return _inputField.text;
	}
}
}
