/*
 * Tracks a selection cursor over a rows-by-columns grid whose cells hold their row-major index,
 * and moves it one cell per NEXT_ITEM or PREVIOUS_ITEM press. SetupGrid builds the grid and places
 * the cursor, SetupUI registers the callback that receives row, column and cell index after each
 * move, and Init enables ManualUpdate, which must be called every frame to poll input. Forward and
 * backward steps wrap across rows, so the two buttons cycle through every cell in reading order.
 * CleanAll drops the cursor and callback but keeps the grid array.
 */
using System;
using UnityEngine;

public class GridNavigation
{
    /// <summary>
    /// Cursor position; SetInitialGridState replaces it with a new instance, and CleanAll sets it
    /// to null.
    /// </summary>
    private class GridState
    {
        public int currentRow;
        public int currentColumn;
    }

    /// <summary>
    /// The values double as dimension numbers for GetLength: Rows is 0, which gives the row count,
    /// and Columns is 1, which gives the column count.
    /// </summary>
    public enum GridElement
    {
        Rows,
        Columns
    }

    private int[,] _grid;
    private GridState _gridState;

    private Action<int, int, int> _onNavigateCallback;

    private int _forcedStartRow;
    private int _forcedStartColumn;
    private int _forcedStartIndex;

    private bool _initialized;

    /// <summary>
    /// When true, running off the end of one axis also steps along the other axis, so the cursor
    /// walks the whole grid as one continuous list.
    /// </summary>
    private bool _navigateWithTwoBtns = true;

    public GridNavigation()
    {
        
    }

    /// <summary>
    /// Cells are numbered row by row, so in a 2x3 grid cell (1,0) holds 3. A nonzero
    /// forceStartIndex replaces the explicit row and column with that cell's position. Zero keeps
    /// the explicit row and column, and an index outside the grid matches no cell, so it changes
    /// nothing.
    /// </summary>
    public void SetupGrid(int rowLenght, int columnLenght, int forceStartIndex = 0, int forceStartRow = 0, int forceStartColumn = 0)
    {
        _grid = new int[rowLenght, columnLenght];
        int indexCounter = 0;

        for (int i = 0; i < rowLenght; i++)
        {
            for (int j = 0; j < columnLenght; j++)
            {
                if (forceStartIndex != 0 && forceStartIndex == indexCounter)
                {
                    forceStartRow = i;
                    forceStartColumn = j;
                }

                _grid[i, j] = indexCounter;
                indexCounter++;
            }
        }

        _forcedStartRow = forceStartRow;
        _forcedStartColumn = forceStartColumn;

        // The callback fires here only if SetupUI was called before SetupGrid.
        SetInitialGridState();
    }

    public void SetupUI(Action<int, int, int> onNavigateCallback)
    {
        _onNavigateCallback = onNavigateCallback;
    }

    public void Init()
    {
        _initialized = true;
    }

    /// <summary>
    /// Navigation stays off until Init is called again, and SetupGrid or SetInitialGridState must
    /// run before that, because the cursor is null afterward.
    /// </summary>
    public void CleanAll()
    {
        _initialized = false;
        _gridState = null;
        _forcedStartRow = 0;
        _forcedStartColumn = 0;
        _forcedStartIndex = 0;
        _onNavigateCallback = null;
    }

    public void SetInitialGridState()
    {
        _gridState = new GridState();
        _gridState.currentRow = _forcedStartRow;
        _gridState.currentColumn = _forcedStartColumn;

        if (_onNavigateCallback != null)
        {
            _onNavigateCallback(_gridState.currentRow, _gridState.currentColumn,
                _grid[_gridState.currentRow, _gridState.currentColumn]);
        }
    }

    /// <summary>
    /// Takes at most one step per call, and NEXT_ITEM wins if both actions are pressed in the same
    /// frame.
    /// </summary>
    public void ManualUpdate()
    {
        if (!_initialized)
        {
            return;
        }

        if (_navigateWithTwoBtns)
        {
            if (GameInput.Get().GetActionDown("NEXT_ITEM"))
            {
                NavigateGridByBtnRight();
            }
            else if (GameInput.Get().GetActionDown("PREVIOUS_ITEM"))
            {
                NavigateGridByBtnLeft();
            }
        }
    }

    private void NavigateGridByBtnUp()
    {
        NavigateGridByAxis(GridElement.Rows, 1);
    }

    private void NavigateGridByBtnDown()
    {
        NavigateGridByAxis(GridElement.Rows, -1);
    }

    private void NavigateGridByBtnRight()
    {
        NavigateGridByAxis(GridElement.Columns, 1);
    }

    private void NavigateGridByBtnLeft()
    {
        NavigateGridByAxis(GridElement.Columns, -1);
    }

    /// <summary>
    /// Column moves follow the sign of the axis, but row moves are inverted: a positive axis (up)
    /// lowers the row index.
    /// </summary>
    private void NavigateGridByAxis(GridElement gridElement, float axis)
    {
        if (gridElement == GridElement.Rows)
        {
            if (axis > 0)
            {
                NavigateBackward(gridElement);
            }
            else
            {
                NavigateForward(gridElement);
            }
        }
        else
        {
            if (axis > 0)
            {
                NavigateForward(gridElement);
            }
            else
            {
                NavigateBackward(gridElement);
            }
        }
    }

    private void NavigateForward(GridElement gridElement)
    {
        int currentIndex = gridElement == GridElement.Rows ? _gridState.currentRow : _gridState.currentColumn;

        int currentElementLength = _grid.GetLength((int) gridElement);

        // At the last index of this axis, the index wraps to 0, and in two-button mode the other
        // axis advances by one, wrapping to 0 at its own end. In a 2x3 grid, Next from (0,2) lands
        // on (1,0), index 3; from (1,2) it lands on (0,0).
        if (currentIndex == currentElementLength - 1)
        {
            if (_navigateWithTwoBtns)
            {
                GridElement otherGridElement =
                    gridElement == GridElement.Rows ? GridElement.Columns : GridElement.Rows;
                int otherCurrentIndex = otherGridElement == GridElement.Rows
                    ? _gridState.currentRow
                    : _gridState.currentColumn;
                int otherCurrentElementLength = _grid.GetLength((int) otherGridElement);

                if (otherCurrentIndex < otherCurrentElementLength - 1)
                {
                    if (otherGridElement == GridElement.Rows)
                    {
                        _gridState.currentRow++;
                    }
                    else
                    {
                        _gridState.currentColumn++;
                    }
                }
                else
                {
                    if (otherGridElement == GridElement.Rows)
                    {
                        _gridState.currentRow = 0;
                    }
                    else
                    {
                        _gridState.currentColumn = 0;
                    }
                }
            }

            currentIndex = 0;
        }
        else
        {
            currentIndex++;
        }

        UpdateGridState(gridElement, currentIndex);
    }

    private void NavigateBackward(GridElement gridElement)
    {
        int currentIndex = gridElement == GridElement.Rows ? _gridState.currentRow : _gridState.currentColumn;

        int currentElementLength = _grid.GetLength((int) gridElement);

        // Mirror of NavigateForward: this axis wraps to its last index and the other axis steps
        // back, wrapping to its last index. In a 2x3 grid, Previous from (1,0) goes to (0,2), and
        // from (0,0) it goes to (1,2), index 5.
        if (currentIndex == 0)
        {
            if (_navigateWithTwoBtns)
            {
                GridElement otherGridElement =
                    gridElement == GridElement.Rows ? GridElement.Columns : GridElement.Rows;
                int otherCurrentIndex = otherGridElement == GridElement.Rows
                    ? _gridState.currentRow
                    : _gridState.currentColumn;
                int otherCurrentElementLength = _grid.GetLength((int) otherGridElement);

                if (otherCurrentIndex > 0)
                {
                    if (otherGridElement == GridElement.Rows)
                    {
                        _gridState.currentRow--;
                    }
                    else
                    {
                        _gridState.currentColumn--;
                    }
                }
                else
                {
                    if (otherGridElement == GridElement.Rows)
                    {
                        _gridState.currentRow = otherCurrentElementLength - 1;
                    }
                    else
                    {
                        _gridState.currentColumn = otherCurrentElementLength - 1;
                    }
                }
            }

            currentIndex = currentElementLength - 1;
        }
        else
        {
            currentIndex--;
        }

        UpdateGridState(gridElement, currentIndex);
    }

    /// <summary>
    /// Writes only the moved axis, so any change already made to the other axis in NavigateForward
    /// or NavigateBackward is kept. The callback then receives row, column and the cell's stored
    /// index, which is row * columns + column.
    /// </summary>
    private void UpdateGridState(GridElement gridElement, int newIndex)
    {
        if (gridElement == GridElement.Rows)
        {
            _gridState.currentRow = newIndex;
        }
        else
        {
            _gridState.currentColumn = newIndex;
        }

        if (_onNavigateCallback != null)
        {
            _onNavigateCallback(_gridState.currentRow, _gridState.currentColumn,
                _grid[_gridState.currentRow, _gridState.currentColumn]);
        }
    }
}
