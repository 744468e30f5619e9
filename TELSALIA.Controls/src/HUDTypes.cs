using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TELSALIA.Controls
{
  /// <summary>
  /// None allows no overlay icon; the other values choose which kind of overlay is shown.
  /// </summary>
  public enum HUDTypes
  {
    None,
    Message,
    Check,
    Error
  }

  public delegate void HUDCallback();

  /// <summary>
  /// Top, Middle and WaitCursor give placement; Determinate shows a percentage between a set
  /// minimum and maximum, while Custom values use a supplied template.
  /// </summary>
  public enum ProgressTypes
  {
    WaitCursor,
    IndeterminateTop,
    DeterminateTop,
    DeterminateMiddle,
    CustomMiddle,
    CustomTop
  }

  /*
   * Designs:
   *    Builtin: 
   *        WaitCursor
   *        IndeterminateTop - Оценка времени выполнения неизвестна.
   *        DeterminateTop - Задан минимум и максимум, нужно показывать процент
   *        DeterminateMiddle - задается минимум и максимум, нужно показывать процент на весь экран
   *    Setable:
   *        CustomTop - плашка из процента и картинки сверху экрана с задаваемым шаблоном
   *        CustomMiddle - плашка посерединке экрана с задаваемым шаблоном
   * */
}
