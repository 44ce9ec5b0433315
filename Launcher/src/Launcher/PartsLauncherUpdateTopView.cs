/*
 * Holds the update button of the launcher update screen and lets the owner set what a click does.
 */
using System;
using UnityEngine;

namespace Bellaro.Launcher
{
public class PartsLauncherUpdateTopView : MonoBehaviour
{
	/// <summary>
	/// アップデートボタン
	/// </summary>
	[SerializeField]
	private PartsButton _buttonUpdate;

	public void SetCallbackDownloadButton(Action callback)
	{
		_buttonUpdate.SetCallback(callback);
	}
}
}
