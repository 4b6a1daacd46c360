using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vortice.D3DCompiler;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Compiles HLSL shader sources embedded as resources in
/// Jaltedex.Core.Rendering, producing bytecode that Vortice.Direct3D11 can
/// bind directly. Caches both the source text and the compiled bytecode so
/// each shader entry point compiles at most once per process.
/// </summary>
public static class ShaderCompiler
{
    /// <summary>
    /// Plain Dictionaries, guarded by LoadSource and Compile being synchronized: the export queue
    /// compiles on its worker thread while the window compiles on the UI thread.
    /// </summary>
    private static readonly Dictionary<string, string> _sourceCache = new();
    private static readonly Dictionary<string, byte[]> _bytecodeCache = new();

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static string LoadSource(string fileName)
    {
        // Each embedded file is read only once, even when several entry points are compiled from
        // it.
        if (_sourceCache.TryGetValue(fileName, out var cached))
            return cached;

        var assembly = Assembly.GetExecutingAssembly();
        // Resource names are the namespace plus the Shaders folder plus the file name, so a shader
        // file has to stay in that folder to be found.
        var resourceName = $"Jaltedex.Core.Rendering.Shaders.{fileName}";
        // On a miss, the message lists every embedded resource name to make a misnamed file easy
        // to spot.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException(
                $"Embedded shader resource not found: {resourceName}. " +
                $"Available resources: {string.Join(", ", assembly.GetManifestResourceNames())}");
        using var reader = new StreamReader(stream);
        var source = reader.ReadToEnd();
        _sourceCache[fileName] = source;
        return source;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static byte[] Compile(string fileName, string entryPoint, string profile)
    {
        // The key covers file, entry point and profile, so VSMain and PSMain from the same file
        // are cached separately.
        var key = $"{fileName}:{entryPoint}:{profile}";
        if (_bytecodeCache.TryGetValue(key, out var cached))
            return cached;

        var source = LoadSource(fileName);
        byte[] bytecode;
        try
        {
            // The file name is passed as the source name so that compiler messages point at the
            // shader file.
            bytecode = Compiler.Compile(source, entryPoint, fileName, profile).ToArray();
        }
        catch (Exception ex)
        {
            // Compiler errors are wrapped with the file, entry point and profile, and the original
            // exception is kept as the inner exception.
            throw new InvalidOperationException(
                $"HLSL compile failed for {fileName}:{entryPoint} ({profile}): {ex.Message}", ex);
        }

        _bytecodeCache[key] = bytecode;
        return bytecode;
    }

    /// <summary>
    /// All shaders target Shader Model 5.0, matching the 11_0 and 11_1 feature levels requested by
    /// RenderEngine.
    /// </summary>
    public static byte[] CompileVertexShader(string fileName, string entryPoint = "VSMain") =>
        Compile(fileName, entryPoint, "vs_5_0");

    public static byte[] CompilePixelShader(string fileName, string entryPoint = "PSMain") =>
        Compile(fileName, entryPoint, "ps_5_0");
}
