namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Models {
    using System.Xml.Serialization;

    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum VASTADInLineCreativeLinearMediaFileDelivery {
        
        /// <remarks/>
        streaming,
        
        /// <remarks/>
        progressive,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum VASTADInLineCreativeCompanionAdsRequired {
        
        /// <remarks/>
        all,
        
        /// <remarks/>
        any,
        
        /// <remarks/>
        none,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum TrackingEvents_typeTrackingEvent {
        
        /// <remarks/>
        creativeView,
        
        /// <remarks/>
        start,
        
        /// <remarks/>
        firstQuartile,
        
        /// <remarks/>
        midpoint,
        
        /// <remarks/>
        thirdQuartile,
        
        /// <remarks/>
        complete,
        
        /// <remarks/>
        mute,
        
        /// <remarks/>
        unmute,
        
        /// <remarks/>
        pause,
        
        /// <remarks/>
        rewind,
        
        /// <remarks/>
        resume,
        
        /// <remarks/>
        fullscreen,
        
        /// <remarks/>
        exitFullscreen,
        
        /// <remarks/>
        expand,
        
        /// <remarks/>
        collapse,
        
        /// <remarks/>
        acceptInvitation,
        
        /// <remarks/>
        close,
        
        /// <remarks/>
        acceptInvitationLinear,
        
        /// <remarks/>
        closeLinear,
        
        /// <remarks/>
        skip,
        
        /// <remarks/>
        progress,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum VASTADInLinePricingModel {
        
        /// <remarks/>
        cpc,
        
        /// <remarks/>
        cpm,
        
        /// <remarks/>
        cpe,
        
        /// <remarks/>
        cpv,
    }

}
