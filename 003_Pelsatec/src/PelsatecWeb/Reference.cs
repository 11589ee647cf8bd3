namespace Pelsatec.PelsatecWeb {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
    public delegate void GetManifestCompletedEventHandler(object sender, GetManifestCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
    public delegate void ReceivePhotoCompletedEventHandler(object sender, ReceivePhotoCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
    public delegate void ServeInstallerCompletedEventHandler(object sender, ServeInstallerCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
    public delegate void ServePhotoCompletedEventHandler(object sender, ServePhotoCompletedEventArgs e);
}
