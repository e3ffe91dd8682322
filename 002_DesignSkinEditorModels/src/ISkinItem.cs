using System;
using DesignSkinEditor.IO;

namespace DesignSkinEditor.Models
{
    /// <summary>
    /// Обертка над экземпляром скинкита
    /// </summary>
    public interface ISkinItem : IJavaScriptSerializer, ICloneable<ISkinItem>
    {
        #region Properties
        //Название элемента скинкита
        String Name { get; }
        /// <summary>
        /// Данные изображения
        /// </summary>
        ISkinItemOptions Image { get; set; }
        /// <summary>
        /// Данные класса
        /// </summary>
        ISkinItemOptions Class { get; set; }
        /// <summary>
        /// Данные стиля
        /// </summary>
        ISkinItemOptions Style { get; set; }
        #endregion
        #region Other
        /// <summary>
        /// Получить КСС описание
        /// </summary>
        String ToCSS(String SkinName);
        #endregion
    }
}
