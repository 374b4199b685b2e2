namespace Vortice.Direct3D9;

/// <summary>D3DUSAGE_* flags.</summary>
[Flags]
public enum Usage : uint { RenderTarget = 0x1 }

/// <summary>D3DFORMAT values.</summary>
public enum Format : uint { Unknown = 0, A8R8G8B8 = 21 }

/// <summary>D3DPOOL values.</summary>
public enum Pool : uint { Default = 0 }

/// <summary>D3DDEVTYPE values.</summary>
public enum DeviceType : uint { Hardware = 1 }

/// <summary>D3DCREATE_* behaviour flags.</summary>
[Flags]
public enum CreateFlags : uint { FpuPreserve = 0x2, Multithreaded = 0x4, HardwareVertexProcessing = 0x40 }

/// <summary>D3DSWAPEFFECT values.</summary>
public enum SwapEffect : uint { Discard = 1 }
