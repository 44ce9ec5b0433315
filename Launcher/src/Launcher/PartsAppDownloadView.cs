/*
 * Progress panel that shows the title, a slider, the downloaded and total size, and the remaining
 * minutes.
 */
using UnityEngine;
using UnityEngine.UI;

using Bellaro.Launcher.Parts;

using Bellaro.Share.Utils;

namespace Bellaro.Launcher
{
public class PartsAppDownloadView : MonoBehaviour
{
	public const string TitleFormat = "最新版（ver{0}）のメメントモリをダウンロード中です…";
	public const string AppDownloadSizeFormat = "{0}/{1}MB";
	public const string TimeFormat = "あと{0}分";

	[SerializeField]
	private PartsSlider _slider;

	[SerializeField]
	private Text _textTitle;

	[SerializeField]
	private Text _textDownloadSize;

	[SerializeField]
	private Text _textTime;

	public void Setup(long downloadSize, float ratio, float time)
	{
		_slider.SetValue(ratio);

		// The downloaded size is derived from the ratio: for example, 1000 bytes at 0.5 gives 500.
		// Both values are then converted with ToMb.
		_textDownloadSize.text = string.Format(AppDownloadSizeFormat, ((long)(downloadSize * ratio)).ToMb(), downloadSize.ToMb());
		SetTime(time);
	}

	public void SetTitle(string version)
	{
		_textTitle.text = string.Format(TitleFormat, version);
	}

	private void SetTime(float time)
	{
		// Zero or a negative time hides the label. Otherwise whole minutes are shown, truncated,
		// so 119 shows as 1.
		bool isShow = time > 0;
		if (isShow)
		{
			_textTime.text = string.Format(TimeFormat, (int)time / 60);
		}
		_textTime.gameObject.SetActive(isShow);
	}
}
}
