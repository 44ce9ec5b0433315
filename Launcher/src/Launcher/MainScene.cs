/*
 * Top-level scene loop that owns the shared downloader and switches between the version check,
 * launcher update, app download and menu controllers. Start initializes everything and sets the
 * first state, and Update then dispatches on that state each frame. Each screen has a setup state
 * that runs for a single frame and a wait state that polls the controller until it returns false;
 * the controller's results then choose the next screen. Repair from either the download error view
 * or the menu deletes the app directory and starts over at the version check.
 */
using System.IO;
using UnityEngine;

using Bellaro.Share.Data.ApiInterface.Auth;
using Bellaro.Share.Utils;

namespace Bellaro.Launcher
{
public class MainScene : MonoBehaviour
{
	/// <summary>
	/// シーンのステータス
	/// </summary>
	private enum State
	{
		/// <summary>
		/// なし
		/// </summary>
		None = 0,

		/// <summary>
		/// バージョンチェック画面処理
		/// </summary>
		VersionCheckView,

		/// <summary>
		/// バージョンチェック画面処理待機
		/// </summary>
		VersionCheckViewWait,

		/// <summary>
		/// ランチャー更新画面処理
		/// </summary>
		LauncherUpdateView,

		/// <summary>
		/// ランチャー更新画面処理待機
		/// </summary>
		LauncherUpdateViewWait,

		/// <summary>
		/// アプリダウンロード画面処理
		/// </summary>
		AppDownloadView,

		/// <summary>
		/// アプリダウンロード画面処理待機
		/// </summary>
		AppDownloadViewWait,

		/// <summary>
		/// メニュー画面処理
		/// </summary>
		MenuView,

		/// <summary>
		/// メニュー画面処理待機
		/// </summary>
		MenuViewWait,
	}

	[SerializeField]
	private BackgroundViewController _backgroundViewController;

	/// <summary>
	/// The same instance is handed to the version check, launcher update and app download
	/// controllers.
	/// </summary>
	[SerializeField]
	private FileDownloader _fileDownloader;

	[SerializeField]
	private VersionCheckViewController _versionCheckViewController;

	[SerializeField]
	private LauncherUpdateViewController _launcherUpdateViewController;


	[SerializeField]
	private AppDownloadViewController _appDownloadViewController;

	[SerializeField]
	private MenuViewController _menuViewController;

	private State _state;

	/// <summary>
	/// 初期化
	/// </summary>
	private void Start()
	{
		// GameManager is initialized before the controllers because their later setups read its
		// AppDirectoryPath and AppRootPath.
		_state = State.None;

		GameManager.Instance.Init();

		_backgroundViewController.Init();

		_versionCheckViewController.Init(_fileDownloader);
		_versionCheckViewController.gameObject.SetActive(true);

		_launcherUpdateViewController.Init(_fileDownloader);
		_launcherUpdateViewController.gameObject.SetActive(false);

		_appDownloadViewController.Init(_fileDownloader);
		// Both the download screen and the menu route their repair button to OnRepairButton.
		_appDownloadViewController.SetCallbackRepairButton(OnRepairButton);
		_appDownloadViewController.gameObject.SetActive(false);

		_menuViewController.Init();
		_menuViewController.SetCallbackRepairButton(OnRepairButton);
		_menuViewController.gameObject.SetActive(false);

		ChangeState(State.VersionCheckView);
	}

	/// <summary>
	/// 毎フレーム更新
	/// </summary>
	private void Update()
	{
		// None and MenuViewWait have no case, so once the menu is shown the scene stays idle until
		// a repair callback changes the state.
		switch (_state)
		{
			case State.VersionCheckView:
				ProcessVersionCheckView();
				break;
			case State.VersionCheckViewWait:
				ProcessVersionCheckViewWait();
				break;
			case State.LauncherUpdateView:
				ProcessLauncherUpdateView();
				break;
			case State.LauncherUpdateViewWait:
				ProcessLauncherUpdateViewWait();
				break;
			case State.AppDownloadView:
				ProcessAppDownloadView();
				break;
			case State.AppDownloadViewWait:
				ProcessAppDownloadViewWait();
				break;
			case State.MenuView:
				ProcessMenuView();
				break;
		}
	}

	/// <summary>
	/// ステータスを変更する
	/// </summary>
	/// <param name="state">変更後のステータス</param>
	private void ChangeState(State state)
	{
		BellaroLogger.Log($"{_state} > {state}");

		_state = state;
	}

	/// <summary>
	/// バージョンチェック画面処理
	/// </summary>
	private void ProcessVersionCheckView()
	{
		// The menu and download screens are hidden here as well, because this state is also
		// reached from repair and retry.
		_menuViewController.gameObject.SetActive(false);
		_appDownloadViewController.gameObject.SetActive(false);

		_versionCheckViewController.Setup();
		_versionCheckViewController.gameObject.SetActive(true);

		ChangeState(State.VersionCheckViewWait);
	}

	/// <summary>
	/// バージョンチェック画面処理待機
	/// </summary>
	private void ProcessVersionCheckViewWait()
	{
		if (_versionCheckViewController.OnUpdate())
		{
			return;
		}

		// A launcher update takes precedence over an app update.
		if (_versionCheckViewController.IsLauncherUpdate())
		{
			// ランチャー更新が必要
			ChangeState(State.LauncherUpdateView);
			return;
		}

		if (_versionCheckViewController.IsAppUpdate())
		{
			// アプリ更新が必要
			ChangeState(State.AppDownloadView);
			return;
		}

		ChangeState(State.MenuView);
	}

	/// <summary>
	/// ランチャーダウンロード画面処理
	/// </summary>
	private void ProcessLauncherUpdateView()
	{
		// The launcher version and download URI come from the response that the version check
		// kept.
		_versionCheckViewController.gameObject.SetActive(false);

		var response = _versionCheckViewController.GetResponse();

		_launcherUpdateViewController.Setup(response.LauncherVersion, response.LauncherDownloadUri);
		_launcherUpdateViewController.gameObject.SetActive(true);

		ChangeState(State.LauncherUpdateViewWait);
	}

	/// <summary>
	/// ランチャーダウンロード画面処理待機
	/// </summary>
	private void ProcessLauncherUpdateViewWait()
	{
		// This state is never left here; it lasts until the launcher update quits the application.
		_launcherUpdateViewController.OnUpdate();
	}

	/// <summary>
	/// アプリダウンロード画面処理
	/// </summary>
	private void ProcessAppDownloadView()
	{
		_versionCheckViewController.gameObject.SetActive(false);
		_launcherUpdateViewController.gameObject.SetActive(false);
		_menuViewController.gameObject.SetActive(false);

		var downloadInfoList = _versionCheckViewController.GetDownloadInfoList();
		var version = _versionCheckViewController.GetResponse().AppVersion;
		var downloadSize = _versionCheckViewController.GetDownloadSize();
		_appDownloadViewController.Setup(downloadInfoList, version, downloadSize);
		_appDownloadViewController.gameObject.SetActive(true);

		ChangeState(State.AppDownloadViewWait);
	}

	/// <summary>
	/// アプリダウンロード画面処理待機
	/// </summary>
	private void ProcessAppDownloadViewWait()
	{
		if (_appDownloadViewController.OnUpdate())
		{
			return;
		}

		// Retry runs the version check again, which supplies a fresh download list.
		if (_appDownloadViewController.IsRetry())
		{
			ChangeState(State.VersionCheckView);
			return;
		}

		// Finish leads to the menu, whose Setup launches the app right away.
		ChangeState(State.MenuView);
	}

	/// <summary>
	/// メニュー画面処理
	/// </summary>
	private void ProcessMenuView()
	{
		_versionCheckViewController.gameObject.SetActive(false);
		_appDownloadViewController.gameObject.SetActive(false);

		_menuViewController.Setup();
		_menuViewController.gameObject.SetActive(true);

		ChangeState(State.MenuViewWait);
	}

	private void OnRepairButton()
	{
		// Recursively deletes the app directory and all of its contents before restarting at the
		// version check.
		Directory.Delete(GameManager.Instance.AppDirectoryPath, true);
		ChangeState(State.VersionCheckView);
	}
}
}
