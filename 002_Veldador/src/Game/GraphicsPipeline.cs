/// Copies player-selected half-resolution rendering, HDR, additional-light,
/// shadow, and renderer-feature choices for this process only.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace Veldador.Game {
  /// <summary>
  /// Clones the active Universal pipeline asset, its renderer data and its features, then installs
  /// the clone as the quality-level pipeline so options can be changed without editing the source
  /// assets.
  /// </summary>
  sealed class GraphicsPipeline:IDisposable {
    /// <summary>
    /// Every instantiated renderer and feature is collected here so Dispose can destroy it.
    /// </summary>
    readonly List<ScriptableObject>owned=new List<ScriptableObject>();
    /// <summary>
    /// Each SSAO copy is paired with the source feature's active state, so Apply can only enable
    /// features that were originally active.
    /// </summary>
    readonly List<(ScriptableRendererFeature feature,bool active)>effects=new List<(ScriptableRendererFeature,bool)>();
    readonly List<ScriptableRendererData>renderers=new List<ScriptableRendererData>();
    /// <summary>
    /// previous is the pipeline to restore on dispose; authored caps HDR and shadow flags to what
    /// the source asset supports.
    /// </summary>
    RenderPipelineAsset previous;UniversalRenderPipelineAsset pipeline,authored;
    public bool Ready=>pipeline!=null;
    public void Initialize() {
      previous=QualitySettings.renderPipeline;
      var source=GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
      // When the pipeline is not Universal, the object stays not Ready and Apply does nothing.
      if(source==null)return;
      authored=source;
      // The renderer list is private, so it is read and replaced by reflection; a missing field
      // throws before anything is instantiated.
      var field=typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",BindingFlags.Instance|BindingFlags.NonPublic);
      if(field==null)throw new InvalidOperationException("This Unity pipeline version needs a graphics settings update.");
      pipeline=UnityEngine.Object.Instantiate(source);
      pipeline.hideFlags=HideFlags.HideAndDontSave;
      var renderers=(ScriptableRendererData[])field.GetValue(source);var copied=new ScriptableRendererData[renderers.Length];
      // Null slots stay null in the copied array, so each renderer keeps its original index.
      for(var index=0;index<renderers.Length;index++)if(renderers[index]!=null){
       var renderer=UnityEngine.Object.Instantiate(renderers[index]);renderer.hideFlags=HideFlags.HideAndDontSave;copied[index]=renderer;owned.Add(renderer);this.renderers.Add(renderer);
       // The copied renderer still references the source features, so its list is emptied and
       // refilled with copies.
       renderer.rendererFeatures.Clear();
       foreach(var original in renderers[index].rendererFeatures)if(original!=null){
        var feature=UnityEngine.Object.Instantiate(original);feature.hideFlags=HideFlags.HideAndDontSave;owned.Add(feature);renderer.rendererFeatures.Add(feature);
        if(feature.GetType().Name=="ScreenSpaceAmbientOcclusion")effects.Add((feature,original.isActive));
       }
      }
      field.SetValue(pipeline,copied);
      QualitySettings.renderPipeline=pipeline;
    }
    /// Applies selected options to the copied pipeline.
    public void Apply(GraphicsOptions options) {
      if(pipeline==null)return;
      pipeline.renderScale=options.renderScale;
      pipeline.supportsHDR=options.effects&&authored.supportsHDR;
      // Shadow level 0 disables shadows, level 1 uses 25 units, and level 2 or above uses 50 units
      // with four cascades and a 2048 shadow map.
      pipeline.shadowDistance=options.shadows==0?0:options.shadows==1?25:50;
      pipeline.shadowCascadeCount=options.shadows<2?1:4;pipeline.mainLightShadowmapResolution=options.shadows<2?512:2048;
      // Each shadow flag is enabled only when the level allows it and the authored asset supports
      // it.
      SetFlag("m_SoftShadowsSupported",options.shadows==2&&authored.supportsSoftShadows);
      SetFlag("m_MainLightShadowsSupported",options.shadows!=0&&authored.supportsMainLightShadows);
      SetFlag("m_AdditionalLightShadowsSupported",options.shadows==2&&authored.supportsAdditionalLightShadows);
      pipeline.maxAdditionalLightsCount=options.effects?4:2;
      foreach(var item in effects)item.feature.SetActive(options.effects&&item.active);
      foreach(var renderer in renderers)renderer.SetDirty();
    }
    void SetFlag(string name,bool value) {
      var field=typeof(UniversalRenderPipelineAsset).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic);
      if(field==null)throw new InvalidOperationException("Unsupported pipeline field: "+name);
      field.SetValue(pipeline,value);
    }
    public void Dispose() {
      // The previous pipeline is restored only if the copy is still installed, so a later
      // replacement is not undone.
      if(pipeline!=null&&QualitySettings.renderPipeline==pipeline)QualitySettings.renderPipeline=previous;
      if(pipeline!=null)Release(pipeline);
      foreach(var item in owned)if(item!=null)Release(item);owned.Clear();effects.Clear();renderers.Clear();pipeline=null;
    }
    /// <summary>
    /// Destroy is used in play mode and DestroyImmediate in edit mode, where deferred destruction
    /// is unavailable.
    /// </summary>
    static void Release(UnityEngine.Object item){if(Application.isPlaying)UnityEngine.Object.Destroy(item);else UnityEngine.Object.DestroyImmediate(item);}
  }
}
