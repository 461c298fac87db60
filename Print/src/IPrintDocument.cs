/*
 * Describes a print job's chosen device, transport, optional canvas, current device settings and
 * undo history; settings change by key through SetCurrentDeviceSettingValue.
 */
using Essential;
using System.Text.Json;

namespace Print;

public interface IPrintDocument
{
    DeviceDescriptor DeviceDescriptor { get; set; } // 印刷に使うデバイス
    TransportType TransportType { get; set; } // 印刷に使ったデバイスとの通信に使う手段
    IPrintCanvas? Canvas { get; set; } // プリントキャンバスに何も指定しない場合は、それと等しい印刷サイズを用いる。
    DeviceSetting CurrentDeviceSetting { get; } // 印刷に使うデバイスの現在の印刷設定
    UndoManager UndoManager { get; }

    void SetCurrentDeviceSettingValue(object value, string key);
}
