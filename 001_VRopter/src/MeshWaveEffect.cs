using UnityEngine;
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using Unity.Mathematics;

// Displaces a mesh's vertices vertically with the sum of the assigned waves.
public class MeshWaveEffect : MonoBehaviour
{
    public WaveSettings[] waveSettingsArray;  // Array of wave settings

    private Mesh mesh;
    private NativeArray<Vector3> baselineVertices;
    private NativeArray<Vector3> modifiedVertices;
    private NativeArray<WaveSetting> waveSettings; // Native array of settings for the job system
    private JobHandle jobHandle;

    public float strengthMultiplier = 1f;

    private float uvScale = 1f / 12.8f; // Scale for UV mapping, adjust as needed

    /// <summary>
    /// Native arrays are created once here, so changes to Wave Settings Array after Start are not
    /// seen by the job.
    /// </summary>
    private void Start()
    {
        // Initialize wave settings
        if (waveSettingsArray == null || waveSettingsArray.Length == 0)
        {
            Debug.LogError("WaveSettings not assigned!");
            // With no settings the native array is never created, and Update then always returns
            // early.
            return;
        }


        // Convert WaveSettings array to NativeArray
        waveSettings = new NativeArray<WaveSetting>(waveSettingsArray.Length, Allocator.Persistent);

        // Copy data from WaveSettings to WaveSetting
        for (int i = 0; i < waveSettingsArray.Length; i++)
        {
            waveSettings[i] = new WaveSetting
            {
                amplitude = waveSettingsArray[i].amplitude,
                frequency = waveSettingsArray[i].frequency,
                speed = waveSettingsArray[i].speed,
                direction = new float2(waveSettingsArray[i].direction.x, waveSettingsArray[i].direction.y) // convert direction to float2
            };
        }

    }

    /// <summary>
    /// This may be called more than once. The old arrays are released before new ones are made so
    /// that swapping meshes does not leak persistent memory.
    /// </summary>
    public void SetMesh(Mesh newMesh)
    {
        mesh = newMesh;

        // Dispose of old arrays if they exist
        if (baselineVertices.IsCreated)
            baselineVertices.Dispose();

        if (modifiedVertices.IsCreated)
            modifiedVertices.Dispose();

        baselineVertices = new NativeArray<Vector3>(mesh.vertices, Allocator.Persistent);
        // Baseline and modified start as separate copies. Waves are always computed from the
        // untouched baseline, so offsets never build up from frame to frame.
        modifiedVertices = new NativeArray<Vector3>(mesh.vertices, Allocator.Persistent);

        Vector2[] originalUVs = new Vector2[mesh.vertexCount];
        for (int i = 0; i < originalUVs.Length; i++)
        {
            // Map world-space XZ to UV for initialization
            originalUVs[i] = new Vector2(baselineVertices[i].x, baselineVertices[i].z) * uvScale;
        }
        mesh.uv = originalUVs;

    }
    private void Update()
    {
        // SetMesh must be called before waves run; until then the mesh is null and this frame is
        // skipped.
        if (waveSettingsArray == null || !waveSettings.IsCreated || mesh == null)
            return;

        // Create the job with current time and serialized waveSettings
        WaveJob waveJob = new WaveJob
        {
            baselineVertices = baselineVertices,
            modifiedVertices = modifiedVertices,
            settings = waveSettings, // Native wave settings
            strengthMultiplier = strengthMultiplier,
            time = Time.time
        };

        // Schedule the job
        jobHandle = waveJob.Schedule(modifiedVertices.Length, 64);
        // The job has to finish before the mesh reads modified Vertices on the main thread.
        jobHandle.Complete();

        // Apply the modified vertices back to the mesh
        mesh.SetVertices(modifiedVertices);
        // Normals are rebuilt every frame because the heights change, so lighting follows the
        // waves.
        mesh.RecalculateNormals();

    }

    /// <summary>
    /// Persistent allocations are never freed automatically, so they are released here.
    /// </summary>
    private void OnDestroy()
    {
        if (baselineVertices.IsCreated)
            baselineVertices.Dispose();

        if (modifiedVertices.IsCreated)
            modifiedVertices.Dispose();

        if (waveSettings.IsCreated)
            waveSettings.Dispose();
    }

    [BurstCompile]
    private struct WaveJob : IJobParallelFor
    {
        public NativeArray<Vector3> baselineVertices;
        public NativeArray<Vector3> modifiedVertices;
        [ReadOnly] public NativeArray<WaveSetting> settings;
        public float strengthMultiplier;
        public float time;

        public void Execute(int i)
        {
            Vector3 originalVertex = baselineVertices[i];
            Vector3 waveOffset = Vector3.zero; // Accumulate wave offsets

            // Apply each wave from the structs
            for (int waveIndex = 0; waveIndex < settings.Length; waveIndex++)
            {
                WaveSetting wave = settings[waveIndex];

                // Calculate wave offset
                float waveStrength = strengthMultiplier * wave.amplitude * math.sin(wave.frequency * math.dot(new float2(originalVertex.x, originalVertex.z), wave.direction) + time * wave.speed);
                waveOffset.y += waveStrength;
            }

            // Apply the accumulated offset to the original vertex
            modifiedVertices[i] = new Vector3(originalVertex.x, originalVertex.y + waveOffset.y, originalVertex.z);

        }
    }
}
