using System;
using System.Collections.Generic;
using Melsavio.Models;

namespace Melsavio.ViewModels;

/// <summary>
/// The signed-in pilot's acceptance odds with and without job networking,
/// shown beside the networking products.
/// </summary>
public sealed class StoreNetworkingOddsContext : ViewModelBase
{
    private User? _user;
    private IReadOnlyList<FtuxOddsRow> _rows = Array.Empty<FtuxOddsRow>();

    public User? User => _user;

    public bool HasUser => _user is not null;

    public IReadOnlyList<FtuxOddsRow> Rows => _rows;

    public void Refresh(User? user)
    {
        _user = user;
        _rows = user is null
            ? Array.Empty<FtuxOddsRow>()
            : FtuxViewModel.BuildOddsRows(user, null, useNetworking: true);
        OnPropertyChanged(nameof(User));
        OnPropertyChanged(nameof(HasUser));
        OnPropertyChanged(nameof(Rows));
    }
}
