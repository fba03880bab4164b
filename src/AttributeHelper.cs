/*
 * Accumulates attribute values keyed by PlayerBtlData from one dictionary into another, summing
 * where a key already exists.
 */
using System;
using System.Collections.Generic;

namespace ET.Server
{
    /// <summary>
    /// 角色属性，灵玉等帮助类
    /// </summary>
    public static class AttributeHelper
    {
        public static void AddData2AllData(Dictionary<PlayerBtlData,int> src, Dictionary<PlayerBtlData, int> dest)
        {
            // A null or empty src only logs a warning; dest is left untouched.
            if (src == null || src.Count <= 0)
            {
                Log.Warning($"AddData2AllData src == null");
                return;               
            }

            foreach (var item in src)
            {
                // Missing keys start at 0, so dest {A:5} plus src {A:3, B:2} gives dest {A:8,
                // B:2}; a failure on one key is logged and the remaining keys still run.
                try
                {
                    // 累加数据
                    var value = (dest.TryGetValue(item.Key, out var oldValue) ? oldValue : 0) + item.Value;
                    dest[item.Key] = value;
                }       
                catch (Exception e)
                {
                    Log.Error($"AttributeHelper AddData2AllData: key={item.Key}, e={e}");
                }
            }           
        }
    }
}
