namespace CertAgent
{
    /// <summary>
    /// 지원하는 VPN Manager 종류 (값은 FrmCertAgent의 strArgcName 인덱스)
    /// </summary>
    public enum VpnManagerType
    {
        ManagerType_RVPN = 0,
        ManagerType_NONE
    }
}
