/*
 * Declares the Windows UI Automation COM interfaces needed to get an element from a window handle,
 * search its subtree by a property condition, and drive a range-value control. The interfaces are
 * IUnknown-based, so method order fixes the vtable slot each call uses. The parameterless void
 * members only occupy slots, so that the PreserveSig methods land where the native interfaces
 * place them.
 */
using System;
using System.Runtime.InteropServices;
using static Needle.Platform.Native;
using static Needle.Platform.Audio.AudioConst;

namespace Needle.Platform;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
internal interface IUIAutomation
{
    void CompareElements();
    void CompareRuntimeIds();
    void GetRootElement();
    /// <summary>
    /// Returns the HRESULT instead of throwing, and hands the element back as a runtime callable
    /// wrapper.
    /// </summary>
    [PreserveSig]
    int ElementFromHandle(IntPtr hwnd, out IUIAutomationElement element);
    void ElementFromPoint();
    void GetFocusedElement();
    void GetRootElementBuildCache();
    void ElementFromHandleBuildCache();
    void ElementFromPointBuildCache();
    void GetFocusedElementBuildCache();
    void CreateTreeWalker();
    void get_ControlViewWalker();
    void get_ContentViewWalker();
    void get_RawViewWalker();
    void get_RawViewCondition();
    void get_ControlViewCondition();
    void get_ContentViewCondition();
    void CreateCacheRequest();
    void CreateTrueCondition();
    void CreateFalseCondition();
    [PreserveSig]
    int CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value, out IntPtr condition);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
internal interface IUIAutomationElement
{
    void SetFocus();
    void GetRuntimeId();
    /// <summary>
    /// scope is a TreeScope flag value, and condition is the pointer from CreatePropertyCondition.
    /// </summary>
    [PreserveSig] int FindFirst(int scope, IntPtr condition, out IUIAutomationElement found);
    void FindAll();
    void FindFirstBuildCache();
    void FindAllBuildCache();
    void BuildUpdatedCache();
    void GetCurrentPropertyValue();
    void GetCurrentPropertyValueEx();
    void GetCachedPropertyValue();
    void GetCachedPropertyValueEx();
    void GetCurrentPatternAs();
    void GetCachedPatternAs();
    [PreserveSig]
    int GetCurrentPattern(int patternId, out IntPtr pattern);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("59213f4f-7346-49e5-b120-80555987a148")]
internal interface IUIAutomationRangeValuePattern
{
    [PreserveSig] int SetValue(double value);
    [PreserveSig] int get_CurrentValue(out double value);
    /// <summary>
    /// readOnly is a BOOL: nonzero means SetValue cannot change the control.
    /// </summary>
    [PreserveSig] int get_CurrentIsReadOnly(out int readOnly);
    [PreserveSig] int get_CurrentMaximum(out double maximum);
    [PreserveSig] int get_CurrentMinimum(out double minimum);
}
