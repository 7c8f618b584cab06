/*
 * Backs a generic message dialog shown through the Prism dialog service. OnDialogOpened reads the
 * message, title, button captions and a MessageBoxImage from the dialog parameters, works out
 * whether a cancel button is shown, and turns the image into a bitmap. The view's buttons run
 * CloseDialogCommand with "true" or "false", which is mapped to a ButtonResult and sent out
 * through RequestClose.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace SolmetoCal.UI.ViewModels;

public class DefaultDialogViewModel : BindableBase, IDialogAware
{
	private DelegateCommand<string> _closeDialogCommand;

	private string _message;

	private string _okButton;

	private string _cancelButton;

	private bool _showCancel;

	private BitmapSource _icon;

	/// <summary>
	/// Caption used until OnDialogOpened assigns the "title" parameter over it.
	/// </summary>
	private string _title = "Notification";

	/// <summary>
	/// Created on first access and reused after that.
	/// </summary>
	public DelegateCommand<string> CloseDialogCommand => _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand<string>(CloseDialog));

	public event Action<IDialogResult> RequestClose;

	public string Message
	{
		get
		{
			return _message;
		}
		set
		{
			SetProperty(ref _message, value, "Message");
		}
	}

	public BitmapSource Icon
	{
		get
		{
			return _icon;
		}
		set
		{
			SetProperty(ref _icon, value, "Icon");
		}
	}

	public string Title
	{
		get
		{
			return _title;
		}
		set
		{
			SetProperty(ref _title, value, "Title");
		}
	}

	public bool CanCloseDialog()
	{
		return true;
	}

	public void OnDialogClosed()
	{
	}

	protected virtual void CloseDialog(string parameter)
	{
		// Matching ignores case, so "True" gives OK and "FALSE" gives Cancel, while null or any
		// other text leaves None.
		ButtonResult none = ButtonResult.None;
		if (parameter?.ToLower() == "true")
		{
			none = ButtonResult.OK;
		}
		else if (parameter?.ToLower() == "false")
		{
			none = ButtonResult.Cancel;
		}
		RaiseRequestClose(new DialogResult(none));
	}

	public virtual void RaiseRequestClose(IDialogResult dialogResult)
	{
		this.RequestClose?.Invoke(dialogResult);
	}

	public void OnDialogOpened(IDialogParameters parameters)
	{
		Message = parameters.GetValue<string>("message");
		Title = parameters.GetValue<string>("title");
		// Without an okButton parameter the caption falls back to "OK". The cancel caption has no
		// fallback, so ShowCancel below is false when it is absent or empty.
		OkButton = parameters.GetValue<string>("okButton") ?? "OK";
		CancelButton = parameters.GetValue<string>("cancelButton");
		ShowCancel = !string.IsNullOrEmpty(CancelButton);
		MessageBoxImage value = parameters.GetValue<MessageBoxImage>("icon");
		// Only an image other than None replaces Icon, and the system icon's handle is converted
		// to a WPF BitmapSource covering the whole icon at its own size.
		if (value != MessageBoxImage.None)
		{
			System.Drawing.Icon icon = ToSystemIcon(value);
			Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		}
	}

	private static System.Drawing.Icon ToSystemIcon(MessageBoxImage enumValue)
	{
		return enumValue switch
		{
			MessageBoxImage.Information => System.Drawing.SystemIcons.Information, 
			MessageBoxImage.Warning => System.Drawing.SystemIcons.Warning, 
			MessageBoxImage.Question => System.Drawing.SystemIcons.Question, 
			MessageBoxImage.Error => System.Drawing.SystemIcons.Error, 
			_ => null, 
		};
	}

	public bool ShowCancel
	{
		get
		{
			return _showCancel;
		}
		set
		{
			SetProperty(ref _showCancel, value, "ShowCancel");
		}
	}

	public string CancelButton
	{
		get
		{
			return _cancelButton;
		}
		set
		{
			SetProperty(ref _cancelButton, value, "CancelButton");
		}
	}

	public string OkButton
	{
		get
		{
			return _okButton;
		}
		set
		{
			SetProperty(ref _okButton, value, "OkButton");
		}
	}
}
