/*
 * Exposes the menu's start and repair buttons so the owner can attach their click actions.
 */
using UnityEngine;
using System;

namespace Bellaro.Launcher
{
public class PartsMenuTopView : MonoBehaviour
{
	[SerializeField]
	private PartsButton _buttonStart;

	/// <summary>
	/// キャッシュ削除!ボタン
	/// </summary>
	[SerializeField]
	private PartsButton _buttonRepair;

	public void SetCallbackStartButton(Action callback)
	{
		_buttonStart.SetCallback(callback);
	}

	public void SetCallbackRepairButton(Action callback)
	{
		_buttonRepair.SetCallback(callback);
	}
}
}
