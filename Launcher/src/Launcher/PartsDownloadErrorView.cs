/*
 * Wraps the shared error view for app download failures. It routes that view's button to retry,
 * adds a separate repair button and shows texts from the app download error data.
 */
using System;
using UnityEngine;

namespace Bellaro.Launcher
{
public class PartsDownloadErrorView : MonoBehaviour
{
	/// <summary>
	/// エラー表示
	/// </summary>
	[SerializeField]
	private PartsErrorView _errorView;

	/// <summary>
	/// 修復ボタン
	/// </summary>
	[SerializeField]
	private PartsButton _buttonRepair;

	public void SetCallbackRetryButton(Action callback)
	{
		_errorView.SetCallbackButton(callback);
	}

	public void SetCallbackRepairButton(Action callback)
	{
		_buttonRepair.SetCallback(callback);
	}

	public void SetErrorCode(ErrorCode errorCode)
	{
		_errorView.SetupForAppDownloadError(errorCode);
	}
}
}
