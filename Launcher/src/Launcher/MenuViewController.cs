/*
 * Menu screen with a start button that opens the app executable and a repair button that swaps to
 * a confirmation view; that view's cancel button swaps back, and its repair button is wired by the
 * owner. Setup launches the executable immediately and then shows the menu.
 */
using System;
using System.IO;
using UnityEngine;

namespace Bellaro.Launcher
{
public class MenuViewController : MonoBehaviour
{
	[SerializeField]
	private PartsMenuTopView _topView;

	[SerializeField]
	private PartsRepairConfirmView _repairConfirmView;

	public void Init()
	{
		_topView.SetCallbackStartButton(OnStart);
		_topView.SetCallbackRepairButton(() => 
		{
			_topView.gameObject.SetActive(false);
			_repairConfirmView.gameObject.SetActive(true);
		});
		_repairConfirmView.SetCallbackCancelButton(() => 
		{
			_repairConfirmView.gameObject.SetActive(false);
			_topView.gameObject.SetActive(true);
		});
	}

	public void Setup()
	{
		OnStart();

		_topView.gameObject.SetActive(true);

		_repairConfirmView.Setup();
		_repairConfirmView.gameObject.SetActive(false);
	}

	public void SetCallbackRepairButton(Action callback)
	{
		_repairConfirmView.SetCallbackRepairButton(callback);
	}

	public void OnStart()
	{
		// The executable inside the app directory is opened by passing its file path to
		// Application.OpenURL.
		var path = Path.Combine(GameManager.Instance.AppDirectoryPath, "MementoMori.exe");
		Application.OpenURL(path);
	}
}
}
