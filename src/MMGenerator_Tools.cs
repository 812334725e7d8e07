using UnityEngine;
using System;

namespace VacuumShaders.MeshMaterializer
{
    /// <summary>
    /// Static class that provides all functionality for Converting, Combining, Extracting
    /// </summary>
    public static partial class MMGenerator
    {
        public delegate void ProgressFunction( string _name, float _value );

        /// <summary>
        /// Render Mesh from camera point of view to generate the per vertex Ambient Occlusion
        /// </summary>
        /// <param name="_mesh">Original Mesh</param>
        /// <param name="_transform">Transform of the Mesh</param>
        /// <param name="_mmAmbientOcclusion">Ambient Occlusion settings</param>
        /// <returns>
        ///     float array which contains Ambient Occlusion value for each vertex
        /// </returns>
        private static float[ ] GenerateMeshAO_OcclusionRender( Mesh _mesh , Transform _transform , MMData_AmbientOcclusion _mmAmbientOcclusion )
        {
            // The fixed seed makes any Random use during the render repeat the same values.
            // Seeding again at the end leaves the global generator in a known state.
            UnityEngine.Random.seed = 1;

            // Mesh Displace will not work with Occlusion Render, so Mesh Displace is canceled 
            Mesh meshDisplaced = null;
            if ( ( mmMeshDisplace != null ) && ( mmMeshDisplace.isEnabled ) )
            {
                // The renderer is pointed back at the undisplaced mesh for the render, and the
                // displaced mesh is put back at the end. If neither component exists, nothing is
                // swapped or restored.
                if ( _transform.GetComponent<MeshFilter>( ) != null )
                {
                    meshDisplaced = _transform.GetComponent<MeshFilter>( ).sharedMesh;
                    _transform.GetComponent<MeshFilter>( ).sharedMesh = _mesh;
                }
                else if ( _transform.GetComponent<SkinnedMeshRenderer>( ) != null )
                {
                    meshDisplaced = _transform.GetComponent<SkinnedMeshRenderer>( ).sharedMesh;
                    _transform.GetComponent<SkinnedMeshRenderer>( ).sharedMesh = _mesh;
                }
            }

            // write mesh vertex positions
            Vector3[ ] v3_verticesPositions = _mesh.vertices;

            // write or recalculate normals, because occlusion render need normals
            bool recalculateNormals = false;
            // The occlusion render aims the camera along each vertex normal, so normals must exist
            // with one per vertex.
            if ( ( _mesh.normals == null ) || ( ( _mesh.normals != null ) && ( _mesh.normals.Length != _mesh.vertexCount ) ) )
            {
                _mesh.RecalculateNormals( );
                recalculateNormals = true;
            }
            Vector3[ ] v3_verticesNormals = _mesh.normals;


            // create camera for rendering the occlusion 
            occlusionGO = new GameObject( "occlusionGO" );
            Camera occlusionCam = occlusionGO.AddComponent<Camera>( );
            // A disabled camera renders only on the explicit Render() calls below.
            occlusionCam.enabled = false;
            Internal.OcclusionRenderCamera occlusionRenderCamera = occlusionCam.gameObject.AddComponent<Internal.OcclusionRenderCamera>( );

            // setup camera for occlusion render 
            occlusionCam.clearFlags = CameraClearFlags.SolidColor;
            // The white background is the unoccluded value. Geometry past farClipPlane, the
            // occlusion distance, does not darken a vertex.
            occlusionCam.backgroundColor = Color.white;
            occlusionCam.cullingMask = _mmAmbientOcclusion.layerMask.value;
            // The wide field of view covers much of the hemisphere above the surface. Aspect 1
            // matches the square 32x32 target.
            occlusionCam.fieldOfView = 100;
            occlusionCam.nearClipPlane = 0.01f;
            occlusionCam.farClipPlane = _mmAmbientOcclusion.occlusionDistance;
            occlusionCam.renderingPath = RenderingPath.Forward;
            occlusionCam.aspect = 1;

            // set occlusion render shader
            Shader shader = Shader.Find( "Hidden/VacuumShaders/Per-Vertex Ambient Occlusion" );
            // An empty tag replaces the shader of every rendered object.
            occlusionCam.SetReplacementShader( shader, string.Empty );


            // create occlusion render texture
            RenderTexture renderTexture = new RenderTexture( 32 , 32 , 16 , RenderTextureFormat.ARGB32 );
            // The currently active render texture is saved here and restored after the loop.
            RenderTexture renderTextureBackup = RenderTexture.active;

            // bind texture 
            RenderTexture.active = renderTexture;
            occlusionCam.targetTexture = renderTexture;
            occlusionCam.pixelRect = new Rect( 0 , 0 , RenderTexture.active.width , RenderTexture.active.height );


            // create array for storing vertex occlusion values
            float[ ] verticesOcclusion = new float[ _mesh.vertexCount ];


            // rener all vertices
            for ( int i = 0 ; i < _mesh.vertexCount ; i++ )
            {
                // Progress is reported every 100 vertices, as a fraction from 0 up to but not
                // including 1.
                if ( callback != null && i % 100 == 0 )
                {
                    callback( "Generating Ambient Occlusion " , (float)i / _mesh.vertexCount );
                }

                // The camera sits on the vertex in world space and looks out along its normal.
                Vector3 pointInWorld = _transform.TransformPoint( v3_verticesPositions[ i ] );
                Vector3 normalInWorld = _transform.TransformDirection( v3_verticesNormals[ i ] ).normalized;
                occlusionGO.transform.position = pointInWorld;
                occlusionGO.transform.LookAt( pointInWorld + normalInWorld );

                occlusionRenderCamera.isRendering = true;
                occlusionCam.Render( );

                while ( occlusionRenderCamera.isRendering ) { }

                // Only the red channel is kept as the vertex occlusion value.
                verticesOcclusion[ i ] = occlusionRenderCamera.vertexAOValue.r;
            }

            // destroy recalculated normals
            if ( recalculateNormals )
            {
                // Normals recalculated here serve only this render and are cleared again.
                _mesh.normals = null;
            }

            RenderTexture.active = null;
            occlusionCam.targetTexture = null;
            renderTexture.Release( );
            UnityEngine.Object.DestroyImmediate( renderTexture );
            renderTexture = null;

            RenderTexture.active = renderTextureBackup;
            UnityEngine.Object.DestroyImmediate( occlusionGO );


            // Reset mesh displace if it was used
            if ( meshDisplaced != null )
            {
                if ( _transform.GetComponent<MeshFilter>( ) != null )
                {
                    _transform.GetComponent<MeshFilter>( ).sharedMesh = meshDisplaced;
                }
                else if ( _transform.GetComponent<SkinnedMeshRenderer>( ) != null )
                {
                    _transform.GetComponent<SkinnedMeshRenderer>( ).sharedMesh = meshDisplaced;
                }
            }

            UnityEngine.Random.seed = 1;

            return verticesOcclusion;
        }

        /// <summary>
        /// Makes backup of original texture by using mipmap and skipping first "n" higher mipmaps 
        /// </summary>
        /// <param name="_srcTexture">Source texture</param>
        /// <param name="_mipmap">Skip first 'n' higher resolution mipmaps</param>
        /// <returns>
        /// Texture2D in ARGB32 format without mipmaps
        /// </returns>
        private static Texture2D GetTextureByMipmap( Texture2D _srcTexture , int _mipmap )
        {
            // These are base-2 exponents, not pixel sizes. A 1024x512 source with _mipmap 2 gives
            // exponents 8 and 7, so the backup is 256x128. Clamping at 0 makes a fully skipped
            // axis 1 pixel wide.
            int width = Log2( _srcTexture.width ) - _mipmap;
            int height = Log2( _srcTexture.height ) - _mipmap;

            if ( width < 0 ) width = 0;
            if ( height < 0 ) height = 0;

            Texture2D backupTexture = new Texture2D( (int)Mathf.Pow(2f, width), (int)Mathf.Pow(2f, height) , TextureFormat.ARGB32 , false );

            backupTexture.name = _srcTexture.name + "_mipmap_" + _mipmap;
            backupTexture.wrapMode = TextureWrapMode.Clamp;
            backupTexture.hideFlags = HideFlags.HideAndDontSave;

            // GetPixels(_mipmap) returns that mip level's pixel block, which must match the size
            // built above for SetPixels to fill the texture.
            backupTexture.SetPixels( _srcTexture.GetPixels( _mipmap ) );
            backupTexture.Apply( );

            return backupTexture;
        }

        private static Cubemap GetTextureByMipmap( Cubemap _srcTexture , int _mipmap )
        {
            // Each mip level halves the edge. A 256 edge with _mipmap 3 gives 32, and the value
            // never drops below 1.
            int edgeLength = Mathf.Max( 1 , _srcTexture.width >> _mipmap);
            Cubemap backupTexture = new Cubemap( edgeLength , TextureFormat.ARGB32 , false );

            backupTexture.name = _srcTexture.name + "_mipmap_" + _mipmap;
            backupTexture.hideFlags = HideFlags.HideAndDontSave;

            backupTexture.SetPixels( _srcTexture.GetPixels( CubemapFace.PositiveX , _mipmap ) , CubemapFace.PositiveX );
            backupTexture.SetPixels( _srcTexture.GetPixels( CubemapFace.PositiveY , _mipmap ) , CubemapFace.PositiveY );
            backupTexture.SetPixels( _srcTexture.GetPixels( CubemapFace.PositiveZ , _mipmap ) , CubemapFace.PositiveZ );

            backupTexture.SetPixels( _srcTexture.GetPixels( CubemapFace.NegativeX , _mipmap ) , CubemapFace.NegativeX );
            backupTexture.SetPixels( _srcTexture.GetPixels( CubemapFace.NegativeY , _mipmap ) , CubemapFace.NegativeY );
            backupTexture.SetPixels( _srcTexture.GetPixels( CubemapFace.NegativeZ , _mipmap ) , CubemapFace.NegativeZ );

            backupTexture.Apply( );

            return backupTexture;
        }

        #region TERRAIN_METHODS

        /// <summary>
        /// Extracts Terrain splatmap textures
        /// </summary>
        /// <param name="_terrain">Terrain to extract splatmaps</param> 
        /// <returns>
        /// Terrain splatmap or null if Terrain has not been set
        /// </returns> 
        public static Texture2D[ ] ExtractTerrainSplatmaps( Terrain _terrain )
        {
            if ( _terrain != null && _terrain.terrainData != null )
            {
                // This is null when the terrain or its data is missing.
                return _terrain.terrainData.alphamapTextures;
            }

            return null;
        }

        /// <summary>
        /// Generates Terrain basemap textures
        /// </summary>  
        /// <param name="_terrain">Terrain to generate basemaps</param> 
        /// <param name="_diffuseMap">Generated diffuse basemap ( null if it could not be created )</param>
        /// <param name="_normalMap">Generated normal basemap ( null if it could not be created )</param>
        /// <param name="_width">Basemap width resolution</param>
        /// <param name="_height">Basemap height resolution</param>
        public static void ExtractTerrainBasemap( Terrain _terrain, out Texture2D _diffuseMap, out Texture2D _normalMap , int _width , int _height )
        {
            // MIN resolution is 4x4 pixels
            if ( _width < 4 )
            {
                _width = 4;
            }
            if ( _height < 4 )
            {
                _height = 4;
            }

            // Set output to empty textures
            _diffuseMap = null;
            _normalMap = null;

            // Check terrain capabilities
            if ( !SystemInfo.supportsRenderTextures )
            {
                Debug.LogWarning( "Target device has no RenderTextures support\n" );
                return;
            }
            if ( _terrain == null || _terrain.terrainData == null || _terrain.terrainData.alphamapTextures == null || _terrain.terrainData.alphamapTextures.Length == 0 )
            {
                Debug.LogWarning( "Can not create basemap, terrain has no splatmaps\n" );
                return;
            }

            // Get slat texture shader
            Shader shader = Shader.Find( "Hidden/VacuumShaders/Terrain To Mesh/Basemap" );
            if ( shader == null )
            {
                Debug.LogWarning( "'Hidden/VacuumShaders/Terrain To Mesh/Basemap' shader not found\n" );
                return;
            }

            // Create material from shader
            Material basemapMaterial = new Material( shader );

            // Cache Splatmap Textures ( not absolutely needed but in case if it is used many times )
            Texture2D[ ] splatmaps = _terrain.terrainData.alphamapTextures;

            // Gather information about terrain Splat textures
            Texture2D[ ] terrainSplatDiffuse, terrainSplatNormal;
            Vector2[ ] terrainSplatUVScale, terrainSplatUVOffset;
            int terrainSplatLength = ExtractTerrainTexturesInfo( _terrain , out terrainSplatDiffuse , out terrainSplatNormal , out terrainSplatUVScale , out terrainSplatUVOffset );
            if ( terrainSplatLength == 0 ) // if Terrain does has no texture's info ( just in case, must never happend )
            {
                Debug.LogWarning( "Terrain has no enough data for Basemap generating\n" );
                return;
            }

            // Temp Texture2D
            Texture2D clearTexture = new Texture2D( 2 , 2 , TextureFormat.ARGB32 , false );
            clearTexture.SetPixels( new Color[ ] { Color.clear , Color.clear , Color.clear , Color.clear } );
            clearTexture.Apply( );

            // Getting all Terrain splatmaps into single splatmap
            RenderTexture renderTextureBackup = RenderTexture.active;
            RenderTexture splatmapRT = RenderTexture.GetTemporary( _width , _height , 24 );
            RenderTexture splatmapTMP = RenderTexture.GetTemporary( _width , _height , 24 );

            // Combine diffuse splat into single texture
            if ( terrainSplatDiffuse != null )
            {
                // Blitting the 2x2 transparent texture clears the accumulator to zero, so the
                // diffuse and normal sums each start empty.
                Graphics.Blit( clearTexture , splatmapRT ); // clear texture

                for ( int i = 0 ; i < terrainSplatLength ; i++ )
                {
                    // Control texture changed
                    if ( i % 4 == 0 )
                    {
                        // Each control texture holds the weights of four layers in its RGBA
                        // channels. Layer i reads control texture i / 4, channel i % 4, so layer 5
                        // uses splatmaps[1], channel 1.
                        basemapMaterial.SetTexture( "_V_T2M_Control" , splatmaps[ i / 4 ] );
                    }

                    basemapMaterial.SetInt( "_V_T2M_ChannelIndex" , ( i % 4 ) );

                    // Diffuse texture is missing
                    if ( terrainSplatDiffuse[ i ] == null )
                    {
                        Debug.LogWarning( "Terrain '" + _terrain.name + "' is missing diffuse texture " + i );
                        basemapMaterial.SetTexture( "_V_T2M_Splat_D" , null );
                    }
                    else
                    {
                        // Correctly assigned diffuse texture
                        basemapMaterial.SetTexture( "_V_T2M_Splat_D" , terrainSplatDiffuse[ i ] );
                        basemapMaterial.SetVector( "_V_T2M_Splat_uvScale" , new Vector4( terrainSplatUVScale[ i ].x , terrainSplatUVScale[ i ].y , terrainSplatUVOffset[ i ].x , terrainSplatUVOffset[ i ].y ) );
                    }

                    //  Blit diffuse to splatmap
                    Graphics.Blit( splatmapRT , splatmapTMP , basemapMaterial , 0 );
                    // The pass reads splatmapRT as the running sum and writes into splatmapTMP,
                    // then copies back. This keeps each blit from sampling the texture it renders
                    // into, and each layer adds onto all the layers before it.
                    Graphics.Blit( splatmapTMP , splatmapRT );
                }

                // Extract generated diffuse texture
                RenderTexture.active = splatmapRT;

                // The texture is created with mipmaps. ReadPixels copies from
                // RenderTexture.active, so the active texture must be set first.
                _diffuseMap = new Texture2D( _width , _height , TextureFormat.ARGB32 , true );
                _diffuseMap.ReadPixels( new Rect( 0 , 0 , _width , _height ) , 0 , 0 );
                _diffuseMap.Apply( );
            }

            // Combine normal splat into single texture
            if ( terrainSplatNormal != null )
            {
                // clear texture
                Graphics.Blit( clearTexture , splatmapRT );

                for ( int i = 0 ; i < terrainSplatLength ; i++ )
                {
                    // Control texture changed
                    if ( i % 4 == 0 )
                    {
                        basemapMaterial.SetTexture( "_V_T2M_Control" , splatmaps[ i / 4 ] );
                    }

                    basemapMaterial.SetInt( "_V_T2M_ChannelIndex" , ( i % 4 ) );

                    // Normal texture is missing
                    if ( terrainSplatNormal[ i ] == null )
                    {
                        Debug.LogWarning( "Terrain '" + _terrain.name + "' is missing normal texture " + i );
                        basemapMaterial.SetTexture( "_V_T2M_Splat_N" , null );
                        // A missing normal layer gets a zero uv scale. A missing diffuse layer
                        // keeps whatever uv vector was last set.
                        basemapMaterial.SetVector( "_V_T2M_Splat_uvScale" , Vector4.zero );
                    }
                    else
                    {
                        // Correctly assigned normal texture
                        basemapMaterial.SetTexture( "_V_T2M_Splat_N" , terrainSplatNormal[ i ] );
                        basemapMaterial.SetVector( "_V_T2M_Splat_uvScale" , new Vector4( terrainSplatUVScale[ i ].x , terrainSplatUVScale[ i ].y , terrainSplatUVOffset[ i ].x , terrainSplatUVOffset[ i ].y ) );
                    }

                    //  Blit normal to splatmap
                    Graphics.Blit( splatmapRT , splatmapTMP , basemapMaterial , 1 );
                    Graphics.Blit( splatmapTMP , splatmapRT );
                }

                // Set normal output to correct scale and color
                Graphics.Blit( splatmapRT , splatmapTMP , basemapMaterial , 2 );

                // Extract generated normalmap texture
                RenderTexture.active = splatmapTMP;

                _normalMap = new Texture2D( _width , _height , TextureFormat.ARGB32 , true );
                _normalMap.ReadPixels( new Rect( 0 , 0 , _width , _height ) , 0 , 0 );
                _normalMap.Apply( );

            }

            // Release temporary materials and textures
            RenderTexture.active = null;
            // Outside play mode the active render texture is left null rather than restored.
            if ( Application.isPlaying )
            {
                RenderTexture.active = renderTextureBackup;
            }

            UnityEngine.Object.DestroyImmediate( basemapMaterial );
            UnityEngine.Object.DestroyImmediate( clearTexture );
            RenderTexture.ReleaseTemporary( splatmapRT );
            RenderTexture.ReleaseTemporary( splatmapTMP );
        }

        /// <summary>
        /// Extracts Terrain Textures intarest information for further usage
        /// </summary>  
        /// <param name="_terrain">Terrain to extract splatmaps</param> 
        /// <param name="_diffuseTextures">Array of Terrain's diffuse textures</param>
        /// <param name="_normalTextures">Array of Terrain's normal textures</param>
        /// <param name="_uvScale">Array of Terrain's uv scale</param>
        /// <param name="_uvOffset">Array of Terrain's uv offset</param>
        public static int ExtractTerrainTexturesInfo( Terrain _terrain , out Texture2D[ ] _diffuseTextures , out Texture2D[ ] _normalTextures , out Vector2[ ] _uvScale , out Vector2[ ] _uvOffset )
        {
            _diffuseTextures = null;
            _normalTextures = null;
            _uvScale = null;
            _uvOffset = null;

            // A null or empty terrain returns 0 with every output left null.
            if ( _terrain == null || _terrain.terrainData == null || _terrain.terrainData.splatPrototypes == null || _terrain.terrainData.splatPrototypes.Length == 0 )
            {
                return 0;
            }

            int terrainSplatLength = _terrain.terrainData.splatPrototypes.Length;

            _diffuseTextures = new Texture2D[ terrainSplatLength ];
            _normalTextures = new Texture2D[ terrainSplatLength ];
            _uvScale = new Vector2[ terrainSplatLength ];
            _uvOffset = new Vector2[ terrainSplatLength ];

            for ( int i = 0 ; i < terrainSplatLength ; i++ )
            {
                SplatPrototype splat = _terrain.terrainData.splatPrototypes[ i ];
                if ( splat == null )
                {
                    // A null prototype keeps its slot with neutral tiling, so layer indices stay
                    // aligned with the control-texture channels.
                    _diffuseTextures[ i ] = null;
                    _normalTextures[ i ] = null;
                    _uvScale[ i ] = Vector2.one;
                    _uvOffset[ i ] = Vector2.zero;
                    continue;
                }

                // Assign Diffuse and Normal
                _diffuseTextures[ i ] = ( splat.texture == null ) ? null : splat.texture;
                _normalTextures[ i ] = ( splat.normalMap == null ) ? null : splat.normalMap;

                // The scale is the number of tile repeats across the terrain. A 1000-unit terrain
                // with a 15-unit tile gives about 66.7, and a 5-unit offset gives 5 / 15 = 0.333.
                // A zero tile size yields 0 so there is no division by zero.
                float uvScaleX = ( splat.tileSize.x == 0 ) ? 0 : ( _terrain.terrainData.size.x / splat.tileSize.x );
                float uvScaleY = ( splat.tileSize.y == 0 ) ? 0 : ( _terrain.terrainData.size.z / splat.tileSize.y );
                float uvOffsetX = ( splat.tileSize.x == 0 ) ? 0 : ( splat.tileOffset.x / splat.tileSize.x );
                float uvOffsetY = ( splat.tileSize.y == 0 ) ? 0 : ( splat.tileOffset.y / splat.tileSize.y );

                _uvScale[ i ] = new Vector2( uvScaleX , uvScaleY );
                _uvOffset[ i ] = new Vector2( uvOffsetX , uvOffsetY );
            }

            // Check if texture has any assigned textures
            bool foundDiff = false;
            for ( int i = 0 ; i < _diffuseTextures.Length ; i++ )
            {
                if ( _diffuseTextures[ i ] != null )
                {
                    foundDiff = true;
                }
            }
            // Each array is nulled when none of its layers has a texture. Callers must null-check
            // each array even when the return value is above 0.
            if ( !foundDiff ) _diffuseTextures = null;

            // Check if texture has any assigned textures
            bool foundNorm = false;
            for ( int i = 0 ; i < _normalTextures.Length ; i++ )
            {
                if ( _normalTextures[ i ] != null )
                {
                    foundNorm = true;
                }
            }
            if ( !foundNorm ) _normalTextures = null;

            // Without any texture at all, every output is null and the return value is 0.
            if ( !foundDiff && !foundNorm )
            {
                _uvScale = null;
                _uvOffset = null;
                terrainSplatLength = 0;
            }

            return terrainSplatLength;
        }
        #endregion // TERRAIN METHODS

        #region SHARED TOOLS

        /// <summary>
        /// Blur texture. Requires 'Hidden/VacuumShaders/Mesh Materializer/Blur' shader.
        /// </summary>
        /// <param name="_srcTexture">Source texture which will be blurred</param>
        /// <param name="_iterationCount">Iteration count</param>
        /// <param name="_downSample">How much image will be downsampled in resolution</param>
        /// <param name="_dstTexture">Destination texture</param>
        private static void BlurTexture( Texture2D _srcTexture , int _iterationCount , int _downSample , ref Texture2D _dstTexture )
        {
            if ( _srcTexture == null )
            {
                Debug.LogError( "Error BlurImageGPU()\n'_srcTexture' == null" );
                return;
            }

            if ( !SystemInfo.supportsRenderTextures )
            {
                // Without render-texture support, the destination receives an unblurred copy at
                // source size, so callers still get a texture back.
                if ( _dstTexture != null )
                {
                    _dstTexture.Resize( _srcTexture.width , _srcTexture.height , TextureFormat.ARGB32 , false );
                }
                else
                {
                    _dstTexture = new Texture2D( _srcTexture.width , _srcTexture.height , TextureFormat.ARGB32 , false );
                }
                _dstTexture.SetPixels( _srcTexture.GetPixels( ) );
                _dstTexture.Apply( );

                Debug.LogWarning( "Target device does not support RenderTextures.\n'" + _srcTexture.name + "' will not be blured." );
                return;
            }

            Shader shaderBlur = Shader.Find( "Hidden/VacuumShaders/Mesh Materializer/Blur" );

            if ( shaderBlur == null )
            {
                // A missing blur shader falls back to the same unblurred copy.
                if ( _dstTexture != null )
                {
                    _dstTexture.Resize( _srcTexture.width , _srcTexture.height , TextureFormat.ARGB32 , false );
                }
                else
                {
                    _dstTexture = new Texture2D( _srcTexture.width , _srcTexture.height , TextureFormat.ARGB32 , false );
                }
                _dstTexture.SetPixels( _srcTexture.GetPixels( ) );
                _dstTexture.Apply( );

                Debug.LogWarning( "Shader 'Hidden/VacuumShaders/Mesh Materializer/Blur' is missing.\n'" + _srcTexture.name + "' will not be blured." );
                return;
            }

            // Just make sure nothing goes wrong
            _iterationCount = Mathf.Clamp( _iterationCount , 1 , 64 );
            _downSample = Mathf.Clamp( _downSample , 0 , 5 );

            Material matBlur = new Material( shaderBlur );

            // Calculate texture resolution
            int width = ( int )( _srcTexture.width / Mathf.Pow( 2.0f , _downSample ) );
            int height = ( int )( _srcTexture.height / Mathf.Pow( 2.0f , _downSample ) );

            // There is no need to have lower resoluton textures than 4x4
            if ( width < 4 )
            {
                width = 4;
            }
            if ( height < 4 )
            {
                height = 4;
            }

            RenderTexture target = RenderTexture.GetTemporary( width , height );
            target.wrapMode = TextureWrapMode.Clamp;
            RenderTexture helpTexture = RenderTexture.GetTemporary( width , height );
            helpTexture.wrapMode = TextureWrapMode.Clamp;

            // Copy source textures to destination
            Graphics.Blit( _srcTexture , target );

            // Repeat each pass several times
            for ( int i = 0 ; i < _iterationCount ; i++ )
            {
                // First pass
                Graphics.Blit( target , helpTexture , matBlur , 0 );
                // Second pass
                Graphics.Blit( helpTexture , target , matBlur , 1 );
            }

            RenderTexture renderTextureBackup = RenderTexture.active;

            // Read GPU generated image to RAM
            RenderTexture.active = target;

            // Extract generated texture
            if ( _dstTexture != null )
            {
                _dstTexture.Resize( width , height , TextureFormat.ARGB32 , false );
            }
            else
            {
                _dstTexture = new Texture2D( width , height , TextureFormat.ARGB32 , false );
            }
            _dstTexture.ReadPixels( new Rect( 0 , 0 , width , height ) , 0 , 0 );
            _dstTexture.Apply( );
            // The wrap mode is set after Apply. The resize above drops any earlier settings of the
            // destination.
            _dstTexture.wrapMode = TextureWrapMode.Clamp;



            // Release temporary materials and textures
            RenderTexture.active = null;
            // Outside play mode the active render texture is left null rather than restored.
            if ( Application.isPlaying )
            {
                RenderTexture.active = renderTextureBackup;
            }

            UnityEngine.Object.DestroyImmediate( matBlur );
            RenderTexture.ReleaseTemporary( target );
            RenderTexture.ReleaseTemporary( helpTexture );
        }
        #endregion // END SHARED TOOLS

        #region INTERNAL TOOLS

        /// <summary>
        /// Get the final vertex shader color 
        /// </summary>  
        /// <param name="_albedo">Tint color from texture, vertex color or from material</param> 
        /// <param name="_lm">Lightmap color</param>
        /// <param name="_ibl">IBL per vertex color</param>
        /// <param name="_ao">AO per vertex color</param>
        /// <returns>
        /// Shader per vertex color
        /// </returns>
        private static Color GetShaderColor( ref Color _albedo , ref Color _lm , ref Color _ibl , ref Color _ao )
        {
            // Multiply by lightmap if enabled
            if ( mmLightmap.isEnabled && !mmIndirectLighting.isEnabled )
            {
                _albedo *= _lm;
            }

            // Multiply by indirect lighting if enabled
            if ( mmIndirectLighting.isEnabled )
            {
                // With indirect lighting on, the lightmap is added into this term instead of
                // multiplied on its own. lightStrength 0.5, _ibl 0.2 and _lm 0.3 give a factor of
                // 1.0 per channel.
                _ibl = Color.white * mmIndirectLighting.lightStrength + _ibl;
                if ( mmLightmap.isEnabled )
                {
                    _ibl += _lm;
                }

                _albedo *= _ibl;
            }

            // Multiply by AO if enabled
            if ( mmAmbientOcclusion != null && mmAmbientOcclusion.isEnabled )
            {
                _albedo *= _ao;
            }

            return _albedo;
        }      

        /// <summary>
        /// Decode Lightmap texture to the proper mode ( LDR/ HDR ; ALPHA/ RGB )
        /// </summary>  
        /// <param name="_src">Source lightmap color</param> 
        /// <returns>
        /// Decoded color lightmap color
        /// </returns>
        private static Color DecodeLightmap( Color _src )
        {
            // The lightmap is scaled by alpha raised to gamma, times the HDR factor. With a = 0.5,
            // gamma 1 and lightmapHDR 2 the factor is 1, so the colour is unchanged.
            Color lu = _src * ( Mathf.Pow( _src.a , mmLightmap.gamma ) * mmLightmap.lightmapHDR );
            // intensity 0 gives pure white, meaning no lightmap effect, and intensity 1 gives the
            // full decoded value.
            lu = Color.Lerp( Color.white , lu , mmLightmap.intensity );

            // Set alpha to correct value
            if ( mmLightmap.saveChannel == MMData_Lightmap.SAVE_CHANNEL.Alpha )
            {
                // In alpha mode the lighting is stored only as grayscale in alpha, and RGB is left
                // white so it does not tint.
                lu = new Color( 1 , 1 , 1 , lu.grayscale );
            }
            else
            {
                lu.a = 1;
            }

            if ( mmLightmap.grayscale )
            {
                lu.r = lu.g = lu.b = lu.grayscale;
            }

            return lu;
        }

        /// <summary>
        /// Checks if 'PreserveTexture on MeshRenderer' functionality can be used ( sharedMaterial must have a texture which is readable and original mesh must have UVs, else texture won't be baked )
        /// </summary>  
        /// <param name="_texture">Texture to check</param> 
        /// <param name="origMesh">Original mesh of the texture</param>
        /// <returns>
        /// Texture can be baked ?
        /// </returns>
        private static bool TextureCanBeBaked( Texture2D _texture , Mesh origMesh )
        {
            bool canBeBaked = true;

            // No Texture
            if ( _texture == null )
                canBeBaked = false;

            // No UVs
            if ( canBeBaked )
                if ( origMesh.uv == null || origMesh.uv.Length != origMesh.vertexCount )
                    canBeBaked = false;

            // Texture not readable
            if ( canBeBaked )
                if ( !IsTextureReadable( _texture ) )
                    canBeBaked = false;

            // In some cases texture can be non-readable even if 'Is Readable' is checked
            if ( canBeBaked )
            {
                try
                {
                    // A texture can throw on reading even after IsTextureReadable passed, so
                    // reading is tried once more here.
                    _texture.GetPixelBilinear( 0 , 0 );
                }
                catch
                {
                    canBeBaked = false;
                }
            }

            return canBeBaked;
        }      

        /// <summary>
        /// Quick and dirty log2, very fast method but processes only predefined values
        /// </summary>  
        /// <param name="_value">Value to process</param>
        /// <returns>
        /// Processed value
        /// </returns>
        private static int Log2( int _value )
        {
            // Only exact powers of two from 2 to 8192 map to their base-2 exponent, so 1024 gives
            // 10. Any other value, including 1 and non-power-of-two sizes, falls through and
            // yields 1.
            switch ( _value )
            {
                // 2
                case 2: return 1;

                // 4
                case 4: return 2;

                // 8
                case 8: return 3;

                // 16
                case 16: return 4;

                // 32
                case 32: return 5;

                // 64
                case 64: return 6;

                // 128
                case 128: return 7;

                // 256
                case 256: return 8;

                // 512
                case 512: return 9;

                // 1024
                case 1024: return 10;

                // 2048
                case 2048: return 11;

                // 4096
                case 4096: return 12;

                // 8192
                case 8192: return 13;
            }

            return 1;
        }
        #endregion // END INTERNAL TOOLS

        #region PUBLIC TOOLS
        public enum COMBINE_INFO
        {
            ParentIsNull                    = 0 ,
            NoMeshData                      = 1 ,
            SomeMeshesAreNull               = 2 ,
            VertexCountLimitExceeded        = 3 ,
            SkinnedMeshesCannotCombine      = 4 ,
            OK                              = 5 ,
        }

        /// <summary>
        /// Removes characters that are not allowed in asset names.
        /// </summary>  
        /// <param name="_str">string to correct</param> 
        /// <returns>
        /// Corrected string
        /// </returns>
        public static string CorrectName( string _str )
        {
            // Only these characters are removed, so spaces, '-', '_' and brackets remain. Removing
            // '.' also strips any extension. A null _str throws on the first Replace.
            string[ ] forbiddenCharacters = { "`" , "~" , "!" , "@" , "#" , "$" , "%" , "^" , "&" , "*" , "=" , "+" , "[" , "{" , "]" , "}" , "\\" , "|" , ";" , ":" , "'" , "\"" , "," , "<" , "." , ">" , "/" , "?" };

            foreach ( string s in forbiddenCharacters )
            {
                _str = _str.Replace( s , string.Empty );
            }

            return _str;
        }

        /// <summary>
        /// Is texture readable ?
        /// </summary>  
        /// <param name="_texture">Texture to check</param>
        /// <returns>
        /// Is texture readable ?
        /// </returns>
        public static bool IsTextureReadable( Texture2D _texture )
        {
            bool isReadable = true;

            try
            {
                // Readability is detected by whether the read throws, so any exception counts as
                // not readable.
                _texture.GetPixelBilinear( 0 , 0 );
            }
            catch
            {
                isReadable = false;
            }

            return isReadable;
        }
        public static bool IsTextureReadable( Cubemap _cubemap )
        {
            bool isReadable = true;

            try
            {
                // Only the PositiveX face is probed, which stands in for the whole cubemap.
                _cubemap.GetPixels( CubemapFace.PositiveX );
            }
            catch
            {
                isReadable = false;
            }

            return isReadable;
        }
        public enum CONVERTION_INFO
        {
            Ok                                              = 0,
            Renderer_Is_Not_Valid                           = 1,
            Mesh_Is_Null                                    = 2,
            Vertex_Count_Limit_21666_Exceeded               = 3,
            Mesh_Is_Not_Readable                            = 4,
            Mesh_Has_No_UV                                  = 5,
            Material_Is_Null                                = 6,
            Difference_Between_Submesh_And_Material_Count  = 7,
            Material_Has_No_Variable_Color                  = 8,
            Material_Has_No_Variable_Texture                = 9,
            Mesh_Texture_1_Is_Null                          = 10,
            Mesh_Texture_1_Is_Not_Readable                  = 11,
            Mesh_Texture_1_Has_No_Mipmaps                   = 12,
            Mesh_Texture_2_Is_Null                          = 13,
            Mesh_Texture_2_Is_Not_Readable                  = 14,
            Mesh_Texture_2_Has_No_Mipmaps                   = 15,
            Displace_Texture_Is_Null                        = 16,
            Displace_Texture_Is_Not_Readable                = 17,
            Displace_Texture_Has_No_Mipmaps                 = 18,
            Invalid_Vertex_Color                            = 19,
            Invalid_Lightmap_Index                          = 20,
            Lightmap_Texture_Is_Null                        = 21,
            Lightmap_Is_Not_Readable                        = 22,
            Lightmap_Has_No_Mipmaps                         = 23,
            Mesh_uv2_Has_Problems                           = 24,
            Invalid_Cubemap                                 = 25,
            Cubemap_Is_Not_Readable                         = 26,
            Mesh_Has_No_Normals                             = 27,
            Dirt_Texture_Is_Not_Readable                    = 28,
            Dirt_Texture_Is_Null                            = 29,
            TerrainToMesh_Is_Not_Active                     = 30,
            Terrain_Is_Not_Valid                            = 31,
            Terrain_Has_No_Textures                         = 32,
            Terrain_Splatmap_Is_Null                        = 33,
            Terrain_Splatmap_Is_Not_Readable                = 34,
            Terrain_Splatmap_Has_No_Mipmaps                 = 35,
            Terrain_Invalid_Lightmap_Index                  = 36,
            Terrain_Lightmap_Is_Not_Readable                = 37,
            Procedural_Material_Is_Not_Readable             = 38,
            Procedural_Material_Has_Unsupported_Format      = 39,
            Target_Device_Has_No_Support_Of_RenderTextures  = 40,
            Missing_Ambient_Occlusion_Shader                = 41,
            Missing_Blur_Shader                             = 42,
        }
        #endregion
    }

    #region INTERNAL DATA

    /// <summary>
    /// Determines which mesh options will be used for each submesh if 'Same settings for all submeshes' is not used.
    /// </summary> 
    class PerSubMeshData
    {
        public bool tintColor;

        public bool mainTexture;
        public bool secondTexture;

        public bool displace;

        #region METHODS
        public PerSubMeshData()
        {
        }

        public void DisableAll()
        {
            // This clears every per-submesh option in one step.
            tintColor = mainTexture = secondTexture = displace = false;
        }

        #endregion
    }

    #endregion INTERNAL DATA
}
