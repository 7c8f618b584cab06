using BrineTo.DataModel;

namespace BranoTro.DAQmx
{
    /// <summary>
    /// 此接口主要是由主机软件使用的接口函数
    /// </summary>
    public interface INIDriver: IDeviceInfo
    {
        /// <summary>
        /// True only after both ports returned their expected line counts during Initialize.
        /// </summary>
        bool IsConnected { get; }
        /// <summary>
        /// True after a successful Initialize or ConfigDefaultDIOLines call. Implementations throw
        /// rather than return false when initialization fails.
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// 根据连接时获得的配置参数来初始化
        /// </summary>
        /// <returns></returns>
        bool Initialize();

        /// <summary>
        /// 设置指定端口的指定线，使可以作业输出
        /// </summary>
        bool SetDIOAsOutput(int port, int line);

        /// <summary>
        /// 设置指定端口的指定线，使其可以作为输入
        /// </summary>
        bool SetDIOAsInput(int port, int line);

        /// <summary>
        /// 读取指定端口的指定线的状态
        /// </summary>
        bool GetDIOStatus(int port, int line, out bool status);

        /// <summary>
        /// 设置指定端口的指定线的输出状态
        /// </summary>
        bool SetDIOStatus(int port, int line, bool value);

        /// <summary>
        /// 复位后，根据配置设置各线的默认输入/输出方向
        /// </summary>
        /// <returns></returns>
        bool ConfigDefaultDIOLines();

        /// <summary>
        /// 创建一个独占NI6001上某个DI信号的设备给外部功能模块使用
        /// </summary>
        bool CreateDigitalInputDevice(int port, int line, bool inverted, out DigitalInput1Driver did);

        /// <summary>
        /// 创建一个独占NI6001上某个DO信号的设备给外部功能模块使用
        /// </summary>
        bool CreateDigitalOutputDevice(int port, int line, out DigitalOutputDriver did);

        /// <summary>
        /// 创建一个独占NI6001上某三个DI信号的设备给外部功能模块使用，这样可以实现对26个发动机的选择。
        /// </summary>
        bool CreateDigitalSelector(int port1, int line1, 
            int port2, int line2, int port3, int line3,
            out DigitalSelector3Driver dsd);

        // Used by DigitalIOControl's read, set and config handlers, for the real and the simulated driver alike.
        bool ReadDIOLinesByPort(int port, out byte outData);
        bool SetSingleLineDIO(BranoTro.MessagingInterfaces.ParamsId line, bool state);
        bool ConfigDIOLines(bool[] config);
    }
}
