// Placeholder for the city atlas shader asset (Resources/Shaders/CityAtlas): the engine stand-in draws
// nothing, so this only names the shader and the properties CityTextureArray sets.
Shader "Shaders/CityAtlas"
{
    Properties
    {
        _BaseArray ("Base", 2DArray) = "" {}
        _EmissionArray ("Emission", 2DArray) = "" {}
        _CityEmissionIntensity ("Emission intensity", Float) = 1
        _CityWindowSmoothness ("Window smoothness", Float) = 0.97
        _CityWindowMetallic ("Window metallic", Float) = 0.5
    }
    SubShader { Pass { } }
}
