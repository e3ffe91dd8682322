using System;
using DesignSkinEditor.IO;

namespace DesignSkinEditor.Models
{
    /// <summary>
    /// Опции элемента скинкита
    /// </summary>
    public interface ISkinItemOptions : IJavaScriptSerializer, ICloneable<ISkinItemOptions>
    {
        #region Properties
        /// <summary>
        /// По какому свойству он определяется
        /// </summary>
        String Name { get; }
        /// <summary>
        /// Включено ли
        /// </summary>
        Boolean Enable { get; set; }
        /// <summary>
        /// Определение при включении
        /// </summary>
        String DefinitionOn { get; set; }
        /// <summary>
        /// Определение при выключении
        /// </summary>
        String DefinitionOff { get; set; }
        /// <summary>
        /// Имеет ли оно ховер
        /// </summary>
        Boolean Over { get; set; }
        /// <summary>
        /// Определение при ховере
        /// </summary>
        String DefinitionOver { get; set; }
        /// <summary>
        /// Имеет ли оно нажатие
        /// </summary>
        Boolean Press { get; set; }
        /// <summary>
        /// Определение при нажатии
        /// </summary>
        String DefinitionPress { get; set; }
        #endregion
        #region Functions
        /// <summary>
        /// Получить копию
        /// </summary>
        ISkinItemOptions GetCopy(String Name);
        #endregion
    }
}
