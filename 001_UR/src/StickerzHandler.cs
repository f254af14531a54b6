/*
 * Wraps the sticker server calls (load catalog, stick, unstick) and converts sticker positions on
 * a 13-column by 17-row grid of 50-unit cells. The grid spans x from -300 to 300 and y from -400
 * to 400. GetStickerz rebuilds the static ID-keyed Stickers dictionary from each response.
 * ApplySticker sends the position as a single row-major index built with GetSingleGridPos, and
 * GetGridPosFromSingle turns an index back into a position. On an API error, each call shows the
 * first error in a popup and skips its callback.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class StickerzHandler
{
    /// <summary>
    /// Replaced wholesale by each successful GetStickerz, so references to an older dictionary do
    /// not see later loads.
    /// </summary>
    public static Dictionary<int, Sticker> Stickers = new Dictionary<int, Sticker>();


    public static void GetStickerz(Action<List<Sticker>> onStickerzReceived)
    {
        APICall apiCall = new APICall("stickers.get");

        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);

                return;
            }


            List<Sticker> stickers = new List<Sticker>();

            Stickers = new Dictionary<int, Sticker>();


            foreach (object sticker in data.Get("stickers") as List<object>)
            {
                Sticker s = new Sticker(new Data(sticker));

                stickers.Add(s);

                // Add throws if the response repeats a sticker ID.
                Stickers.Add(s.ID, s);
            }


            if (onStickerzReceived != null)
            {
                onStickerzReceived(stickers);
            }
        });
    }


    public static void ApplySticker(int stickerID, int posX, int posY, int rot, int size, int layer, Action cb)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();

        parameters.Add("id", stickerID);
        // The position is floored to a cell, not rounded. Passing a value from GetGridPos gives
        // the exact cell, for example (50, -350) becomes index 20.
        parameters.Add("position", StickerzHandler.GetSingleGridPos(new Vector3(posX, posY)));
        parameters.Add("rotation", rot);
        parameters.Add("size", size);
        parameters.Add("layer", layer);

        APICall apiCall = new APICall("stickers.stick", parameters);

        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);

                return;
            }


            if (cb != null)
            {
                cb();
            }
        });
    }


    public static void UnapplySticker(int stickerID, Action cb)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();

        parameters.Add("id", stickerID);

        APICall apiCall = new APICall("stickers.unstick", parameters);

        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);

                return;
            }


            if (cb != null)
            {
                cb();
            }
        });
    }


    public static Vector2 GetGridPos(Vector2 pos)
    {
        // Rounds to the nearest multiple of 50 and clamps x to ±300 and y to ±400. For example,
        // (73, -420) gives x = round(1.46)·50 = 50 and y = round(-8.4)·50 = -400.
        int x = Mathf.RoundToInt(pos.x / 50) * 50;

        if (x < -300) x = -300;
        else if (x > 300) x = 300;

        int y = Mathf.RoundToInt(pos.y / 50) * 50;

        if (y < -400) y = -400;
        else if (y > 400) y = 400;


        return new Vector2(x, y);
    }


    public static Vector2 GetGridPosFromSingle(int singlePos)
    {
        // Row-major decoding: the column is the index mod 13 and the row is the index divided by
        // 13. For example, 20 gives column 7 and row 1, which is (7·50-300, 1·50-400) = (50,
        // -350).
        int x = Mathf.FloorToInt(singlePos % 13f);
        int y = Mathf.FloorToInt(singlePos / 13f);

        return new Vector2(x * 50 - 300, y * 50 - 400);
    }


    public static int GetSingleGridPos(Vector2 gridPos)
    {
        // Shifts the grid so its corner is at 0 and floors to cell counts. For example, (50, -350)
        // gives x = 350/50 = 7 and y = 50/50 = 1, so the index is 7 + 1·13 = 20.
        int x = Mathf.FloorToInt((gridPos.x + 300) / 50);
        int y = Mathf.FloorToInt((gridPos.y + 400) / 50);
        
        return x + (y * 13);
    }


    public static Vector2 GetBackPosFromSingle(int singlePos)
    {
        Vector2 gridPos = StickerzHandler.GetGridPosFromSingle(singlePos);

        // Scales the grid position down by 70. For example, index 20 gives (50, -350)/70 ≈ (0.71,
        // -5).
        return new Vector2(gridPos.x / 70, gridPos.y / 70);
    }
}
