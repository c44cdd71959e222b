/*
 * Hosts the main window, which loads the drink catalog, shows and edits the personal state of the
 * selected drink, takes or picks a photo, and backs up or restores the library. The catalog comes
 * from catalog.json beside the executable, while personal state and settings go through one
 * LibraryRepository whose database and photos live in a folder under local application data. The
 * state field always holds the shown drink's state: ShowAsync replaces it, and SaveAsync and
 * SetPhotoAsync write record copies back through the repository. Camera frames arrive off the UI
 * thread and are marshalled back through the Dispatcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Evtedor.Core;
using Evtedor.Storage;
using Microsoft.Win32;

namespace Evtedor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Settings key holding the selected drink id; it is written on every selection change and read
    /// once on load.
    /// </summary>
    const string SelectedDrinkKey = "selectedDrink";
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evtedor");

    readonly LibraryRepository library = new(Path.Combine(Folder, "library.db"));
    /// <summary>
    /// Personal state of the drink now shown; it is replaced rather than mutated, through
    /// with-expressions.
    /// </summary>
    PersonalState state = new();
    CameraService? camera;
    /// <summary>
    /// Latest camera frame, which TakePhoto_Click encodes; StopCameraAsync sets it back to null.
    /// </summary>
    BitmapSource? frame;

    public MainWindow() => InitializeComponent();

    async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
        var catalog = await CatalogLoader.LoadAsync(stream);
        Drinks.ItemsSource = catalog.Drinks;
        Glassware.ItemsSource = catalog.Glassware;
        Venues.ItemsSource = catalog.Venues;
        var selected = await library.LoadStateAsync<string>(SelectedDrinkKey);
        // Falls back to the first drink when no id was saved or the saved id is no longer in the
        // catalog; assigning SelectedItem raises Drinks_SelectionChanged, which then saves and
        // shows it.
        Drinks.SelectedItem = catalog.Drinks.FirstOrDefault(d => d.Id == selected) ?? catalog.Drinks.FirstOrDefault();
    }

    async void Drinks_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the selection is null or not a Drink.
        if (Drinks.SelectedItem is not Drink drink) return;
        await library.SaveStateAsync(SelectedDrinkKey, drink.Id);
        await ShowAsync(drink);
    }

    async Task ShowAsync(Drink drink)
    {
        state = await library.GetPersonalAsync(drink.Id);
        // A saved edited name wins over the catalog name.
        DrinkName.Text = state.Edited?.Name ?? drink.Name;
        Favorite.IsChecked = state.Favorite;
        Hidden.IsChecked = state.Hidden;
        Learn.IsChecked = state.Learn;
        Notes.Text = state.Notes;
        Groups.Text = string.Join(", ", state.Groups);
        ShowPhoto();
    }

    /// <summary>
    /// Clears the image when the path is empty or the file no longer exists.
    /// </summary>
    void ShowPhoto() => Photo.Source = File.Exists(state.Photo) ? new BitmapImage(new Uri(state.Photo)) : null;

    async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync();

    async Task SaveAsync()
    {
        var drink = (Drink)Drinks.SelectedItem;
        state = state with
        {
            Favorite = Favorite.IsChecked == true,
            Hidden = Hidden.IsChecked == true,
            Learn = Learn.IsChecked == true,
            Notes = Notes.Text,
            Groups = Groups.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
            Edited = DrinkName.Text == drink.Name ? null : drink with { Name = DrinkName.Text },
        };
        await library.SavePersonalAsync(drink.Id, state);
    }

    async void Camera_Click(object sender, RoutedEventArgs e)
    {
        // Disposes any earlier camera first, so only one runs at a time.
        await StopCameraAsync();
        camera = new CameraService();
        // Frames are frozen on the reader's thread; the image control is set on the UI thread.
        camera.Frame += image => Dispatcher.InvokeAsync(() =>
        {
            // Frames still queued after StopCameraAsync has cleared camera are dropped instead of
            // overwriting the chosen photo.
            if (camera != null) Photo.Source = frame = image;
        });
        await camera.StartAsync();
    }

    async void TakePhoto_Click(object sender, RoutedEventArgs e)
    {
        var photos = Path.Combine(Folder, "photos");
        Directory.CreateDirectory(photos);
        // The "N" format gives 32 hex digits without hyphens, so every capture gets a new file
        // name.
        var path = Path.Combine(photos, Guid.NewGuid().ToString("N") + ".jpg");
        var encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using (var file = File.Create(path)) encoder.Save(file);
        await SetPhotoAsync(path);
    }

    async void ChoosePhoto_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif" };
        if (dialog.ShowDialog(this) == true) await SetPhotoAsync(dialog.FileName);
    }

    async Task SetPhotoAsync(string path)
    {
        await StopCameraAsync();
        state = state with { Photo = path };
        // Saving here persists the new photo path together with the current control values.
        await SaveAsync();
        ShowPhoto();
    }

    async Task StopCameraAsync()
    {
        // The fields are cleared before awaiting disposal, so frame callbacks that run meanwhile
        // see null.
        var running = camera;
        camera = null;
        frame = null;
        if (running != null) await running.DisposeAsync();
    }

    async void Backup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Backup|*.json", FileName = "evtedor-backup.json" };
        if (dialog.ShowDialog(this) == true) await File.WriteAllTextAsync(dialog.FileName, await library.BackupAsync());
    }

    async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Backup|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        await library.RestoreAsync(await File.ReadAllTextAsync(dialog.FileName));
        // The state field still holds the pre-restore copy, so the shown drink is reloaded from
        // the library.
        await ShowAsync((Drink)Drinks.SelectedItem);
    }

    async void Window_Closed(object sender, EventArgs e)
    {
        library.Dispose();
        await StopCameraAsync();
    }
}
