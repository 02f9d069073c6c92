using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

/// <summary>نوع حقل النموذج الموحّد.</summary>
public enum FieldKind { Text, Multiline, Number, Int, Bool, Combo, Password, Color, Date, Time }
