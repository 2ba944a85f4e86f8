// クラウド認証サービス（Certify、SOAP 1.2）の WCF クライアント。サービス参照の生成コードと同じ形で書いている。
// 接続先のバインディングは App.config の CertifySOAP12_https / CertifySOAP12_http。
namespace EDocConvert.CertifyServiceReference
{
    /// <summary>
    /// login2 の結果の status の値
    /// </summary>
    public enum LoginStatus
    {
        /// <summary>成功</summary>
        Ok = 1,
        /// <summary>認証情報の有効期限切れ</summary>
        Expired = 2,
        /// <summary>サービス非稼働</summary>
        ServiceUnavailable = 3,
        /// <summary>サービス利用時間外</summary>
        OutOfService = 4,
        /// <summary>サービスユーザー不明</summary>
        UserNotFound = 5,
    }

    /// <summary>
    /// login2 の結果
    /// </summary>
    [System.Serializable]
    [System.Xml.Serialization.XmlType(Namespace = "urn:TormetoCertService")]
    public partial class LoginResult2
    {
        /// <summary>アプリケーションサービスの URL</summary>
        [System.Xml.Serialization.XmlElement(IsNullable = true)]
        public string applicationServiceUrl { get; set; }

        /// <summary>認証サービスの内部アドレス</summary>
        [System.Xml.Serialization.XmlElement(IsNullable = true)]
        public string certInnerAddress { get; set; }

        /// <summary>認証トークン ID</summary>
        [System.Xml.Serialization.XmlElement(IsNullable = true)]
        public string certTokenID { get; set; }

        /// <summary>状態（<see cref="LoginStatus"/>）</summary>
        public int status { get; set; }
    }

    /// <summary>
    /// 認証サービスのポート
    /// </summary>
    [System.ServiceModel.ServiceContract(Namespace = "urn:TormetoCertService", ConfigurationName = "CertifyServiceReference.CertifyPortType")]
    public interface CertifyPortType
    {
        /// <summary>認証クッキーでログインします。</summary>
        [System.ServiceModel.OperationContract(Action = "urn:login2", ReplyAction = "urn:login2Response")]
        [System.ServiceModel.XmlSerializerFormat(SupportFaults = true)]
        [return: System.ServiceModel.MessageParameter(Name = "return")]
        LoginResult2 login2(string identity, string parameter);
    }

    /// <summary>
    /// 認証サービスのチャネル
    /// </summary>
    public interface CertifyPortTypeChannel : CertifyPortType, System.ServiceModel.IClientChannel
    {
    }

    /// <summary>
    /// 認証サービスのクライアント
    /// </summary>
    public partial class CertifyPortTypeClient : System.ServiceModel.ClientBase<CertifyPortType>, CertifyPortType
    {
        /// <summary>
        /// 構成名のエンドポイントを指定したアドレスで使うクライアントを作成します。
        /// </summary>
        public CertifyPortTypeClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        /// <summary>認証クッキーでログインします。</summary>
        public LoginResult2 login2(string identity, string parameter)
        {
            // Forwards the call to the channel that ClientBase builds from the endpoint
            // configuration named in the constructor, with the given address in place of the
            // configured one. The reply's status is a plain int. Compare it with LoginStatus: 1 is
            // success, and 2 to 5 mean expired credentials, service not running, outside service
            // hours, or unknown user. Because SupportFaults is set, a SOAP fault from the service
            // surfaces as a FaultException, and transport problems surface as WCF communication
            // exceptions. The three string fields may be null.
            return base.Channel.login2(identity, parameter);
        }
    }
}
