/*
 * Confirmation panel for repair. Setup shows the app directory, the folder the repair callback
 * deletes, in a read-only field, and the owner attaches the cancel and repair actions.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellaro.Launcher
{
public class PartsRepairConfirmView : MonoBehaviour
{
	/// <summary>
	/// キャンセルボタン
	/// </summary>
	[SerializeField]
	private PartsButton _buttonCancel;

	/// <summary>
	/// 削除して再ダウンロードボタン
	/// </summary>
	[SerializeField]
	private PartsButton _buttonRepair;

	[SerializeField]
	private InputField _inputField;

	public void Setup()
	{
		_inputField.text = GameManager.Instance.AppDirectoryPath;
		_inputField.readOnly = true;
	}

	public void SetCallbackCancelButton(Action callback)
	{
		_buttonCancel.SetCallback(callback);
	}

	public void SetCallbackRepairButton(Action callback)
	{
		_buttonRepair.SetCallback(callback);
	}
}
}
