/*
 * Error panel that shows the numeric code together with a title, message and button text taken
 * from an ErrorTextData. The data is either looked up by code or supplied directly for launcher or
 * app download errors.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellaro.Launcher
{
public class PartsErrorView : MonoBehaviour
{
	private const string ErrorCodeFormat = "Error:{0}";

	[SerializeField]
	private PartsButton _button;

	[SerializeField]
	private Text _textErrorCode;

	[SerializeField]
	private Text _textTitle;

	[SerializeField]
	private Text _textMessage;

	[SerializeField]
	private ErrorTextDataHolder _errorTextDataHolder;

	private ErrorCode _errorCode;

	public void SetCallbackButton(Action callback)
	{
		_button.SetCallback(callback);
	}

	public void Setup(ErrorCode errorCode, params string[] args)
	{
		var errorData = _errorTextDataHolder.Get(errorCode);
		Setup(errorCode, errorData, args);
	}

	public void SetupForLauncherDownloadError(ErrorCode errorCode)
	{
		Setup(errorCode, _errorTextDataHolder.LauncherDownloadErrorData);
	}

	public void SetupForAppDownloadError(ErrorCode errorCode)
	{
		Setup(errorCode, _errorTextDataHolder.AppDownloadErrorData);
	}

	/// <summary>
	/// The code text is always set. If no data is found, the title, message and button keep
	/// whatever they showed before.
	/// </summary>
	private void Setup(ErrorCode errorCode, ErrorTextData errorTextData, params string[] args)
	{
		BellaroLogger.LogError($"errorCode:{errorCode}");

		_errorCode = errorCode;

		_textErrorCode.text = string.Format(ErrorCodeFormat, (int)errorCode);

		if (errorTextData == null)
		{
			BellaroLogger.LogError($"ErrorData Not Exist ErrorCode:{errorCode}");
			return;
		}

		_textTitle.text = errorTextData.Title;
		// Without arguments the message is used as it is, so any braces in it are never read as
		// format items.
		if (args.Length == 0)
		{
			_textMessage.text = errorTextData.Message;
		}
		else
		{
			_textMessage.text = string.Format(errorTextData.Message, args);
		}
		_button.SetText(errorTextData.Button);
	}

	public ErrorCode GetErrorCode()
	{
		return _errorCode;
	}
}
}
