namespace CyviRio.Engine.Input;

/// <summary>Touche virtuelle vers code de balayage, au format MAPVK_VK_TO_VSC_EX.</summary>
internal interface IKeyMap
{
    uint VirtualKeyToScan(uint vk);
}
