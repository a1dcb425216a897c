/*
 * Registers four build pieces from the rd_producers bundle. Each is placed at the workbench, sits
 * in the Crafting category, can be built by non-admins, has its own material costs and gets a
 * shader swap. ProducersPlugin.Awake calls this once, after the config entries are bound.
 */
using ItemManager;
using UnityEngine;

namespace Producers
{
    public static class Pieces_Registry
    {
        public static void RegisterPieces()
        {
            // The constructor takes the bundle name, the prefab name and the folder; the resulting
            // Prefab is what the shader swap below registers.
            PieceManager.BuildPiece beeHivePiece = new("rd_producers", "RDP_beehive", "assets");
            // Crafting.Set chooses the station that must be nearby when placing, and Category.Set
            // chooses the hammer menu tab.
            beeHivePiece.Crafting.Set(PieceManager.CraftingTable.Workbench);
            beeHivePiece.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            beeHivePiece.SpecialProperties.AdminOnly = false;
            // The third argument, true, is PieceManager's recover flag, so these costs are
            // returned when the piece is deconstructed.
            beeHivePiece.RequiredItems.Add("QueenBee", 3, true);
            beeHivePiece.RequiredItems.Add("Wood", 25, true);
            // Registers the prefab so the library swaps its materials to Unity's shader at runtime
            // instead of keeping the bundle's materials.
            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(beeHivePiece.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            PieceManager.BuildPiece birdHousePiece = new("rd_producers", "RDP_birdhouse", "assets");
            birdHousePiece.Crafting.Set(PieceManager.CraftingTable.Workbench);
            birdHousePiece.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            birdHousePiece.SpecialProperties.AdminOnly = false;
            birdHousePiece.RequiredItems.Add("Wood", 10, true);
            birdHousePiece.RequiredItems.Add("BronzeNails", 5, true);
            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(birdHousePiece.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

            PieceManager.BuildPiece fishTrapPiece = new("rd_producers", "RDP_fishtrap", "assets");
            fishTrapPiece.Crafting.Set(PieceManager.CraftingTable.Workbench);
            fishTrapPiece.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            fishTrapPiece.SpecialProperties.AdminOnly = false;
            fishTrapPiece.RequiredItems.Add("RoundLog", 20, true);
            fishTrapPiece.RequiredItems.Add("Resin", 20, true);
            fishTrapPiece.RequiredItems.Add("BronzeNails", 10, true);
            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(fishTrapPiece.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);            

            PieceManager.BuildPiece compostBin = new("rd_producers", "RDP_compost_bin", "assets");
            compostBin.Crafting.Set(PieceManager.CraftingTable.Workbench);
            compostBin.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            compostBin.SpecialProperties.AdminOnly = false;
            compostBin.RequiredItems.Add("Wood", 20, true);
            compostBin.RequiredItems.Add("BronzeNails", 5, true);
            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(compostBin.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);    

        }   
    }
}
