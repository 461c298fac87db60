/*
 * Declares abstract base classes for parameter box views: a plain UserControl base, and three
 * bases that fix the generic ParameterViewBase to bool, double or string values with the matching
 * DeviceSettingParameter type. Each typed base passes its setting and parameter straight through
 * its primary constructor, so a concrete view only has to inherit the base for its kind.
 */
using System.Windows.Controls;


namespace Print.UI.ParameterStackView
{
    /// <summary>カテゴリーページのパラメータ・ビュー生成テンプレートクラス
    /// これを継承して、各パラメータ毎にクラスを定義する
    /// （StackPanelのパラメータボックスのViewのベースクラス）
    /// </summary>
    public abstract class ParameterViewBase : UserControl
    {
        /// <summary>
        /// Protected and empty, so derived views add their own setup on top of what UserControl's
        /// constructor already does.
        /// </summary>
        protected ParameterViewBase()
        {
        }
    }


    /// <summary>Boolパラメータのビュー生成の共通クラス
    /// これを継承して、各パラメータ毎にクラスを定義する</summary>
    public abstract class ParameterView_Bool_Base(DeviceSetting setting, DeviceSettingParameter.BoolParameter parameter)
        : ParameterViewBase<bool, DeviceSettingParameter.BoolParameter>(setting, parameter)
    {
    }

    /// <summary>Numberパラメータのビュー生成の共通クラス
    /// これを継承して、各パラメータ毎にクラスを定義する</summary>
    public abstract class ParameterView_Number_Base(DeviceSetting setting, DeviceSettingParameter.NumberParameter parameter)
        : ParameterViewBase<double, DeviceSettingParameter.NumberParameter>(setting, parameter)
    {
    }

    /// <summary>Pickパラメータのビュー生成の共通クラス
    /// これを継承して、各パラメータ毎にクラスを定義する</summary>
    public abstract class ParameterView_Pick_Base(DeviceSetting setting, DeviceSettingParameter.PickParameter parameter)
        : ParameterViewBase<string, DeviceSettingParameter.PickParameter>(setting, parameter)
    {
    }

}
